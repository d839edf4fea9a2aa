// Stand-in for the chat model servers TaleWeave talks to, which these machines do not have: an Ollama
// server (POST /api/chat, one JSON object a line) and an OpenAI-style server (POST /v1/chat/completions,
// text/event-stream), on 127.0.0.1 at the port given. The reply is the words of the last user message,
// one delta a word, at most num_predict / max_tokens of them, with an optional delay between deltas.
// With --api-key, an OpenAI-style request without "Authorization: Bearer <key>" gets 401.
// Usage: ChatServer <port> [--api-key KEY] [--delay MS]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]); string? apiKey = null; int delay = 0;
for (int i = 1; i + 1 < args.Length; i += 2) {
    if (args[i] == "--api-key") apiKey = args[i + 1];
    else if (args[i] == "--delay") delay = int.Parse(args[i + 1]);
}
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"ChatServer listening on http://127.0.0.1:{port}/");
while (true) {
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context) {
    var response = context.Response;
    try {
        string path = context.Request.Url!.AbsolutePath; bool ollama = path == "/api/chat";
        if (context.Request.HttpMethod != "POST" || (!ollama && path != "/v1/chat/completions")) { await Error(response, 404, "not found"); return; }
        if (!ollama && apiKey != null && context.Request.Headers["Authorization"] != "Bearer " + apiKey) { await Error(response, 401, "Incorrect API key provided"); return; }
        var body = JsonNode.Parse(context.Request.InputStream)!;
        if (string.IsNullOrEmpty((string?)body["model"])) { await Error(response, 400, "model is required"); return; }
        int limit = (int)(ollama ? body["options"]!["num_predict"] : body["max_tokens"])!;
        string last = (string)body["messages"]!.AsArray().Last(m => (string?)m!["role"] == "user")!["content"]!;
        var words = last.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(limit).ToArray();
        response.ContentType = ollama ? "application/x-ndjson" : "text/event-stream"; response.SendChunked = true;
        for (int i = 0; i < words.Length; i++) {
            string delta = i == 0 ? words[i] : " " + words[i];
            if (ollama) await Write(response, new JsonObject { ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = delta }, ["done"] = false }.ToJsonString() + "\n");
            else await Write(response, "data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = delta } }) }.ToJsonString() + "\n\n");
            if (delay > 0) await Task.Delay(delay);
        }
        await Write(response, ollama ? "{\"done\":true}\n" : "data: [DONE]\n\n");
        response.Close();
    } catch (Exception ex) {
        // A client that stopped reading, such as a cancelled chat, ends up here.
        Console.Error.WriteLine(ex.Message); response.Abort();
    }
}

static async Task Error(HttpListenerResponse response, int status, string message) {
    response.StatusCode = status; response.ContentType = "application/json";
    await Write(response, new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString());
    response.Close();
}

static async Task Write(HttpListenerResponse response, string text) {
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    await response.OutputStream.WriteAsync(bytes);
    await response.OutputStream.FlushAsync();
}
