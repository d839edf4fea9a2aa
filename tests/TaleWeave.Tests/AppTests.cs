using System.Text.Json;
using Xunit;

namespace TaleWeave.Tests;

/// <summary>TaleWeave.exe driven through the WebView2 stand-in, against the chat stand-in on a loopback port.</summary>
public class AppTests : ProgramTest {
    static string Message(JsonElement m) => m.GetProperty("message").GetString()!;

    [Fact]
    public void GetConfig_IsAnsweredForItsRequest() {
        var app = StartMono(AppExe);
        app.Send(new { type = "get-config", requestId = "r1" });
        var config = app.Next("r1");
        Assert.Equal("config-result", Type(config));
        Assert.False(config.GetProperty("hasApiKey").GetBoolean());
        Assert.Equal("", config.GetProperty("origin").GetString());
    }

    [Fact]
    public void Ollama_StreamsTheReply_WithMaxTokensClamped() {
        int port = StartChatServer(); var app = StartMono(AppExe);
        var words = Enumerable.Range(1, 70).Select(i => "語" + i).ToList();
        app.Send(ChatStart("o1", "ollama", $"http://127.0.0.1:{port}/api/chat", string.Join(" ", words), maxTokens: 10));
        var (reply, end) = app.Chat("o1");
        Assert.Equal(string.Join(" ", words.Take(64)), reply);
        Assert.Equal("chat-done", Type(end));
    }

    [Fact]
    public void OpenAi_SendsTheKeySavedForItsOriginOnly() {
        int port = StartChatServer("--api-key", "sk-right"); var app = StartMono(AppExe);
        string endpoint = $"http://127.0.0.1:{port}/v1/chat/completions";
        app.Send(new { type = "save-config", requestId = "s1", apiKey = "sk-right", endpoint });
        Assert.True(app.Next("s1").GetProperty("hasApiKey").GetBoolean());
        Assert.DoesNotContain("sk-right", File.ReadAllText(Path.Combine(Data, "TaleWeave", "secure.json")));
        app.Send(new { type = "get-config", requestId = "g1" });
        var config = app.Next("g1");
        Assert.True(config.GetProperty("hasApiKey").GetBoolean());
        Assert.Equal($"http://127.0.0.1:{port}", config.GetProperty("origin").GetString());

        app.Send(ChatStart("c1", "openai", endpoint, "むかし むかし ある ところに"));
        var (reply, end) = app.Chat("c1");
        Assert.Equal("むかし むかし ある ところに", reply);
        Assert.Equal("chat-done", Type(end));

        app.Send(ChatStart("c2", "openai", $"http://localhost:{port}/v1/chat/completions", "x"));
        Assert.StartsWith("この接続先用のAPIキーを", Message(app.Next("c2")));

        app.Send(new { type = "save-config", requestId = "s2", apiKey = "sk-wrong", endpoint });
        app.Next("s2");
        app.Send(ChatStart("c3", "openai", endpoint, "x"));
        var refused = app.Next("c3");
        Assert.Equal("chat-error", Type(refused));
        Assert.Equal("Incorrect API key provided", Message(refused));
    }

    [Fact]
    public void Demo_StreamsWithoutAKey() {
        int port = StartChatServer(); var app = StartMono(AppExe);
        app.Send(ChatStart("d1", "demo", $"http://127.0.0.1:{port}/v1/chat/completions", "静かな 夜"));
        var (reply, end) = app.Chat("d1");
        Assert.Equal("静かな 夜", reply);
        Assert.Equal("chat-done", Type(end));
    }

    [Fact]
    public void ChatCancel_EndsASlowStreamWithChatDone() {
        int port = StartChatServer("--delay", "300"); var app = StartMono(AppExe);
        app.Send(ChatStart("k1", "ollama", $"http://127.0.0.1:{port}/api/chat", string.Join(" ", Enumerable.Range(1, 40))));
        Assert.Equal("chat-delta", Type(app.Next("k1")));
        app.Send(new { type = "chat-cancel", requestId = "k1" });
        var (reply, end) = app.Chat("k1");
        Assert.Equal("chat-done", Type(end));
        Assert.True(reply.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 30, reply);
    }

    [Fact]
    public void BadRequests_AreRefusedBeforeAnythingIsSent() {
        int port = StartChatServer(); var app = StartMono(AppExe);
        string endpoint = $"http://127.0.0.1:{port}/api/chat";
        var user = new { role = "user", content = "x" };
        var cases = new (string Endpoint, object[]? Messages, string Error)[] {
            ("http://story.example/api/chat", null, "外部接続先にはHTTPSが必要です"),
            ($"http://writer:secret@127.0.0.1:{port}/api/chat", null, "URLに認証情報を含めないでください"),
            (endpoint, Enumerable.Repeat<object>(user, 103).ToArray(), "会話履歴が不正です"),
            (endpoint, new object[] { new { role = "tool", content = "x" }, user }, "roleが不正です"),
        };
        foreach (var (target, messages, error) in cases) {
            app.Send(ChatStart(error, "ollama", target, "x", messages: messages));
            var refused = app.Next(error);
            Assert.Equal("chat-error", Type(refused));
            Assert.Equal(error, Message(refused));
        }
    }
}
