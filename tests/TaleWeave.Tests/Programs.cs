using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace TaleWeave.Tests;

/// <summary>
/// Runs the built programs as a user does, under Mono, each test with its own HOME, data and temp folder.
/// </summary>
public abstract class ProgramTest : IDisposable {
#if DEBUG
    const string Configuration = "Debug";
#else
    const string Configuration = "Release";
#endif
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    protected static readonly string AppExe = Path.Combine(Root, "TaleWeaveLegacy", "bin", Configuration, "net48", "TaleWeave.exe");
    protected static readonly string SetupExe = Path.Combine(Root, "TaleWeaveSetup", "bin", Configuration, "net48", "TaleWeaveSetup.exe");
    protected static readonly string BundleZip = Path.Combine(Root, "TaleWeaveSetup", "obj", Configuration, "net48", "TaleWeaveBundle.zip");
    protected static readonly string ChatServerDll = Path.Combine(Root, "stubs", "ChatServer", "bin", Configuration, "net10.0", "ChatServer.dll");
    protected readonly string Home = Directory.CreateTempSubdirectory("taleweave-").FullName;
    protected string Data => Path.Combine(Home, "data");
    protected string Temp => Path.Combine(Home, "tmp");
    readonly List<Process> started = new();

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "TaleWeave.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    protected Process Start(string file, IEnumerable<string> args) {
        Directory.CreateDirectory(Temp);
        var psi = new ProcessStartInfo(file) { WorkingDirectory = Home, RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false) };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        psi.Environment["HOME"] = Home; psi.Environment["XDG_DATA_HOME"] = Data; psi.Environment["TMPDIR"] = Temp;
        var process = Process.Start(psi)!; started.Add(process); return process;
    }

    /// <summary>TaleWeave.exe, or TaleWeaveSetup.exe and the app it starts, whose page side is standard input and output.</summary>
    protected Page StartMono(string exe, params string[] args) => new Page(Start("mono", args.Prepend(exe)));

    protected int StartChatServer(params string[] options) {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var server = Start("dotnet", new[] { ChatServerDll, port.ToString() }.Concat(options));
        server.StandardOutput.ReadLine(); // its "listening" line
        return port;
    }

    /// <summary>Ends a process this test started, with its children, by their ids.</summary>
    protected static void End(Process process) { try { process.Kill(true); } catch (InvalidOperationException) { } process.WaitForExit(10000); }

    public void Dispose() {
        foreach (var process in started) End(process);
        Directory.Delete(Home, true);
    }

    protected static string Type(JsonElement message) => message.GetProperty("type").GetString()!;

    protected static object ChatStart(string requestId, string provider, string endpoint, string text, int maxTokens = 200, object[]? messages = null) =>
        new { type = "chat-start", requestId, provider, endpoint, model = "story", maxTokens, temperature = 0.7,
              messages = messages ?? new object[] { new { role = "system", content = "物語の続きを書いてください。" }, new { role = "user", content = text } } };
}

public sealed class Page {
    readonly BlockingCollection<JsonElement> messages = new();
    public readonly Process Process;

    public Page(Process process) {
        Process = process;
        process.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith('{')) messages.Add(JsonDocument.Parse(e.Data).RootElement); };
        process.BeginOutputReadLine();
    }

    public void Send(object message) { Process.StandardInput.WriteLine(JsonSerializer.Serialize(message)); Process.StandardInput.Flush(); }

    public JsonElement Next(string requestId) {
        while (true) {
            Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(60)), "no answer for " + requestId);
            if (message.GetProperty("requestId").GetString() == requestId) return message;
        }
    }

    /// <summary>The chat-delta messages of a request joined, and the message that ended it.</summary>
    public (string Reply, JsonElement End) Chat(string requestId) {
        var reply = new StringBuilder();
        while (true) {
            var message = Next(requestId);
            if (message.GetProperty("type").GetString() != "chat-delta") return (reply.ToString(), message);
            reply.Append(message.GetProperty("delta").GetString());
        }
    }
}
