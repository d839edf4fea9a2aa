/*
 * Hosts a local web interface in a WebView2 control and acts as its bridge to chat model
 * endpoints. Once the form is shown, InitializeAsync serves the app's www folder from a virtual
 * https host, keeps the page on that host and sends web messages to OnWebMessage. That handler
 * answers configuration requests from a per-user encrypted key file and passes chat-start requests
 * to StreamChat on a worker thread. StreamChat checks the request, posts it to an Ollama-style or
 * OpenAI-style endpoint, splits the streamed reply into lines and returns each text piece through
 * Post as chat-delta, ending with chat-done or chat-error. Running requests are held in the shared
 * active map by request id, so chat-cancel and closing the form can stop them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TaleWeaveLegacy {
    sealed class MainForm : Form {
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// The same serializer parses incoming web messages and stream lines and serializes
        /// outgoing payloads; MaxJsonLength caps input at 6,000,000 characters and RecursionLimit
        /// caps nesting depth at 30.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 6000000, RecursionLimit = 30 };
        /// <summary>
        /// Keyed by the page's request id; StreamChat adds an entry with TryAdd, so a second
        /// chat-start with a running id is dropped, and removes it in its finally block.
        /// </summary>
        readonly ConcurrentDictionary<string, RequestTask> active = new ConcurrentDictionary<string, RequestTask>();
        readonly HttpClient http;
        /// <summary>
        /// Holds the protected API key and the origin it was saved for, next to the WebView2
        /// profile folder.
        /// </summary>
        readonly string secretPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaleWeave", "secure.json");
        public MainForm() {
            Text = "TaleWeave — 物語の続きを、あなたと。";
            MinimumSize = new Size(760, 620); Size = new Size(1180, 780); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(13, 11, 20);
            web.Dock = DockStyle.Fill; Controls.Add(web);
            // Redirects are not followed, so a 3xx reply fails the IsSuccessStatusCode check and
            // becomes a chat-error instead of carrying the bearer key to another host.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate });
            // With no client timeout, the only time limit is the three-minute CancelAfter set for
            // each request in StreamChat.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // InitializeAsync catches its own exceptions, so this async delegate does not throw
            // into the event.
            Shown += async delegate { await InitializeAsync(); };
            // Cancelling every running request makes each stream's registration dispose its
            // stream; later Post calls return early once the form is disposed.
            FormClosed += delegate { foreach (var t in active.Values) t.cancel.Cancel(); http.Dispose(); };
        }
        async Task InitializeAsync() {
            try {
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaleWeave", "WebView2");
                Directory.CreateDirectory(userData);
                var env = await CoreWebView2Environment.CreateAsync(null, userData);
                await web.EnsureCoreWebView2Async(env);
                var core = web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false; core.Settings.AreHostObjectsAllowed = false;
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    // Any navigation outside the virtual host is cancelled, so the view can only
                    // show files from the mapped folder.
                    if (!e.Uri.StartsWith("https://taleweave.local/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
                };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.WebMessageReceived += OnWebMessage;
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
                // Checking for index.html first turns a missing www folder into the startup
                // message below instead of a blank page.
                if (!File.Exists(Path.Combine(root, "index.html"))) throw new FileNotFoundException("www/index.html が見つかりません");
                core.SetVirtualHostNameToFolderMapping("taleweave.local", root, CoreWebView2HostResourceAccessKind.DenyCors);
                core.Navigate("https://taleweave.local/index.html");
            } catch (Exception ex) {
                // Any startup failure, including a missing WebView2 runtime, shows its message and
                // closes the form.
                MessageBox.Show("TaleWeaveを起動できません。WebView2 Runtimeを確認してください。\n\n" + ex.Message, "起動エラー");
                Close();
            }
        }
        /// <summary>
        /// Starts requestId empty so an exception before it is parsed still posts a chat-error,
        /// with an empty id.
        /// </summary>
        async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            var requestId = "";
            try {
                // Messages whose source is not the https virtual host are ignored with no reply.
                Uri uri; if (!Uri.TryCreate(e.Source, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.Host.Equals("taleweave.local", StringComparison.OrdinalIgnoreCase)) return;
                var root = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                string type = GetString(root, "type"); requestId = GetString(root, "requestId");
                if (type == "get-config") {
                    // The reply says only whether a key exists and which origin it is bound to;
                    // the key itself is never posted.
                    var s = LoadSecret(); Post(new { type = "config-result", requestId, hasApiKey = s.apiKey.Length > 0, origin = s.origin }); return;
                }
                if (type == "save-config") {
                    // An empty apiKey leaves the stored secret unchanged; a bad endpoint or an
                    // overlong key throws into the catch below as chat-error.
                    string key = GetString(root, "apiKey"); if (key.Length > 0) SaveSecret(key, GetString(root, "endpoint"));
                    var s = LoadSecret(); Post(new { type = "config-result", requestId, hasApiKey = s.apiKey.Length > 0, origin = s.origin }); return;
                }
                if (type == "chat-cancel") {
                    // Cancelling an unknown or finished id does nothing; a hit surfaces in
                    // StreamChat as chat-done.
                    RequestTask task; if (active.TryGetValue(requestId, out task)) task.cancel.Cancel(); return;
                }
                if (type != "chat-start") return;
                // Streaming runs off the UI thread; Post marshals each message back with
                // Invoke, which keeps the deltas in order where BeginInvoke may not (Mono).
                await Task.Run(() => StreamChat(root, requestId));
            } catch (Exception ex) {
                Post(new { type = "chat-error", requestId, message = SafeError(ex) });
            }
        }
        async Task StreamChat(Dictionary<string, object> request, string id) {
            // Ids outside 1 to 100 characters end the request without any reply.
            if (id.Length < 1 || id.Length > 100) return;
            var task = new RequestTask(); task.cancel.CancelAfter(TimeSpan.FromMinutes(3));
            if (!active.TryAdd(id, task)) return;
            try {
                // Any provider other than openai or demo is treated as ollama; demo uses the
                // OpenAI format but never attaches a key.
                string provider = GetString(request, "provider"); if (provider != "openai" && provider != "demo") provider = "ollama";
                Uri endpoint = ValidateEndpoint(GetString(request, "endpoint")); string model = Bound(GetString(request, "model"), 200);
                // A missing or non-numeric field throws here and becomes chat-error; tokens clamp
                // to 64..4000 (10 becomes 64, 9000 becomes 4000) and temperature to 0..1.5.
                int maxTokens = Math.Max(64, Math.Min(4000, Convert.ToInt32(request["maxTokens"])));
                double temperature = Math.Max(0, Math.Min(1.5, Convert.ToDouble(request["temperature"])));
                var messages = request["messages"] as System.Collections.IList; if (messages == null || messages.Count > 102) throw new InvalidDataException("会話履歴が不正です");
                var clean = new List<object>(); int inputBytes = 0;
                foreach (object item in messages) {
                    var m = item as Dictionary<string, object>; if (m == null) throw new InvalidDataException("メッセージが不正です");
                    string role = GetString(m, "role"); if (role != "system" && role != "user" && role != "assistant") throw new InvalidDataException("roleが不正です");
                    // Each content is cut to 50,000 characters before its UTF-8 bytes are added;
                    // six 50,000-character ASCII messages total exactly 300,000 and pass, one more
                    // byte fails. Only role and content are copied forward.
                    string content = Bound(GetString(m, "content"), 50000); inputBytes += Encoding.UTF8.GetByteCount(content);
                    if (inputBytes > 300000) throw new InvalidDataException("送信する会話が長すぎます"); clean.Add(new { role, content });
                }
                object payload;
                // Ollama takes sampling settings under options and has think disabled; the other
                // format takes temperature and max_tokens at the top level.
                if (provider == "ollama") payload = new { model, messages = clean, stream = true, think = false, options = new { temperature, num_predict = maxTokens } };
                else payload = new { model, messages = clean, stream = true, temperature, max_tokens = maxTokens };
                var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                req.Content = new StringContent(json.Serialize(payload), Encoding.UTF8, "application/json");
                if (provider == "openai") {
                    // The key is attached only when the endpoint's scheme, host and port match the
                    // origin saved with it, so a key saved for one server is not sent to another.
                    var secret = LoadSecret(); string origin = endpoint.GetLeftPart(UriPartial.Authority);
                    if (secret.apiKey.Length == 0 || !secret.origin.Equals(origin, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("この接続先用のAPIキーをAI接続から保存してください");
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret.apiKey);
                }
                // ResponseHeadersRead returns once headers arrive, letting the body be read as it
                // streams.
                using (req) using (var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, task.cancel.Token)) {
                    if (!response.IsSuccessStatusCode) {
                        // At most 500 bytes of an error body are read and passed to ErrorMessage.
                        string err = await ReadErrorLimited(response.Content, 500); throw new HttpRequestException(ErrorMessage((int)response.StatusCode, err));
                    }
                    var stream = await response.Content.ReadAsStreamAsync();
                    // Disposing the stream on cancel unblocks a pending ReadAsync, which would
                    // otherwise not observe the token; whatever exception that read then throws is
                    // reported as chat-done, since the request was cancelled.
                    using (CancellationTokenRegistration reg = task.cancel.Token.Register(delegate { try { stream.Dispose(); } catch { } }))
                    using (stream) {
                        // total counts delta characters across lines, readTotal counts decoded
                        // characters read, capped at 2,000,000.
                        long total = 0; long readTotal = 0; char[] buffer = new char[4096]; var line = new StringBuilder();
                        using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                            int n;
                            while ((n = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                                readTotal += n; if (readTotal > 2000000) throw new InvalidDataException("AI応答が通信上限を超えました");
                                for (int i = 0; i < n; i++) {
                                    char ch = buffer[i];
                                    // Splitting on newline and dropping carriage returns handles
                                    // both LF and CRLF streams; each finished line goes to
                                    // EmitLine.
                                    if (ch == '\n') { EmitLine(provider, line.ToString(), id, ref total); line.Clear(); continue; }
                                    if (ch == '\r') continue; line.Append(ch);
                                    if (line.Length > 1000000) throw new InvalidDataException("AI応答の1行が長すぎます");
                                }
                            }
                            // A last line with no trailing newline is still parsed.
                            if (line.Length > 0) EmitLine(provider, line.ToString(), id, ref total);
                        }
                    }
                }
                Post(new { type = "chat-done", requestId = id });
            } catch (Exception ex) when (ex is OperationCanceledException || task.cancel.IsCancellationRequested) {
                Post(new { type = "chat-done", requestId = id });
            } catch (Exception ex) {
                Post(new { type = "chat-error", requestId = id, message = SafeError(ex) });
            } finally {
                // Removing the id lets the page reuse it for a later request.
                RequestTask old; active.TryRemove(id, out old); task.cancel.Dispose();
            }
        }
        /// <summary>
        /// Each Ollama line is one JSON object; blank lines or lines with no message object yield
        /// nothing, and malformed JSON throws into StreamChat's error path.
        /// </summary>
        string OllamaDelta(string line) {
            if (string.IsNullOrWhiteSpace(line)) return "";
            var item = json.Deserialize<Dictionary<string, object>>(line); object obj;
            if (!item.TryGetValue("message", out obj)) return "";
            var msg = obj as Dictionary<string, object>; return msg == null ? "" : GetString(msg, "content");
        }
        string OpenAiDelta(string line) {
            // Only server-sent data lines carry text; event lines, comments and blanks return
            // empty.
            if (!line.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return "";
            // The end marker yields nothing itself; the stream ends when the server closes the
            // body.
            string body = line.Substring(5).Trim(); if (body == "[DONE]" || body.Length == 0) return "";
            var item = json.Deserialize<Dictionary<string, object>>(body); object choicesObj;
            if (!item.TryGetValue("choices", out choicesObj)) return "";
            var choices = choicesObj as System.Collections.IList; if (choices == null || choices.Count == 0) return "";
            var first = choices[0] as Dictionary<string, object>; if (first == null || !first.ContainsKey("delta")) return "";
            // Only the first choice's delta content is used; missing pieces at any level give an
            // empty string.
            var delta = first["delta"] as Dictionary<string, object>; return delta == null ? "" : GetString(delta, "content");
        }
        void EmitLine(string provider, string line, string id, ref long total) {
            // Empty deltas are not posted; total is passed by reference so the 100,000-character
            // cap spans the whole reply.
            string delta = provider == "ollama" ? OllamaDelta(line) : OpenAiDelta(line); if (delta.Length == 0) return;
            total += delta.Length; if (total > 100000) throw new InvalidDataException("応答が上限を超えました");
            Post(new { type = "chat-delta", requestId = id, delta });
        }
        static async Task<string> ReadErrorLimited(HttpContent content, int max) {
            using (var stream = await content.ReadAsStreamAsync()) {
                byte[] bytes = new byte[max]; int used = 0; int n;
                while (used < max && (n = await stream.ReadAsync(bytes, used, max - used)) > 0) used += n;
                return Encoding.UTF8.GetString(bytes, 0, used);
            }
        }
        static Uri ValidateEndpoint(string text) {
            Uri uri; if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) throw new InvalidDataException("接続先URLが不正です");
            bool local = uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host == "127.0.0.1" || uri.Host == "::1";
            // Plain http is accepted only for the loopback host names tested above; any other host
            // needs https.
            if (uri.Scheme != "https" && !local) throw new InvalidDataException("外部接続先にはHTTPSが必要です");
            if (!string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidDataException("URLに認証情報を含めないでください"); return uri;
        }
        void SaveSecret(string key, string endpoint) {
            // Only the origin (scheme, host and port) of the endpoint is stored, matching what
            // StreamChat compares against.
            if (key.Length > 10000) throw new InvalidDataException("APIキーが長すぎます"); string origin = ValidateEndpoint(endpoint).GetLeftPart(UriPartial.Authority);
            Directory.CreateDirectory(Path.GetDirectoryName(secretPath));
            // CurrentUser scope means only the same Windows account can unprotect the key; the
            // result is stored as base64 and overwrites any earlier file.
            byte[] protectedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser);
            File.WriteAllText(secretPath, json.Serialize(new ApiSecret { apiKey = Convert.ToBase64String(protectedKey), origin = origin }), Encoding.UTF8);
        }
        /// <summary>
        /// Any failure, from a missing file to bad JSON, base64 or decryption, falls back to a new
        /// ApiSecret instead of throwing.
        /// </summary>
        ApiSecret LoadSecret() {
            try {
                if (!File.Exists(secretPath)) return new ApiSecret();
                var s = json.Deserialize<ApiSecret>(File.ReadAllText(secretPath, Encoding.UTF8));
                s.apiKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s.apiKey), null, DataProtectionScope.CurrentUser));
                return s;
            } catch { return new ApiSecret(); }
        }
        void Post(object payload) {
            // Calls after close or before WebView2 is ready are dropped; the control's CoreWebView2
            // may be read on the UI thread only, so it is checked there.
            if (IsDisposed) return; string message = json.Serialize(payload);
            if (InvokeRequired) Invoke(new Action(delegate { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(message); }));
            else if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(message);
        }
        string ErrorMessage(int status, string raw) {
            try {
                var item = json.Deserialize<Dictionary<string, object>>(raw); object err;
                // Prefers the error.message field of a JSON error body; a non-JSON body lands in
                // the empty catch.
                if (item.TryGetValue("error", out err)) { var map = err as Dictionary<string, object>; string m = map == null ? "" : GetString(map, "message"); if (m.Length > 0) return m; }
            } catch { }
            // Falls back to the status code plus the raw body text, which ReadErrorLimited already
            // capped.
            return "HTTP " + status + (string.IsNullOrWhiteSpace(raw) ? "" : ": " + raw);
        }
        /// <summary>
        /// Messages sent to the page are capped at 600 characters, with a generic text when the
        /// exception message is empty.
        /// </summary>
        static string SafeError(Exception e) { return Bound(e.Message.Length == 0 ? "通信処理でエラーが発生しました" : e.Message, 600); }
        static string Bound(string s, int max) { s = s ?? ""; return s.Length > max ? s.Substring(0, max) : s; }
        /// <summary>
        /// Missing keys and null values give an empty string; numbers and other values are
        /// converted with Convert.ToString.
        /// </summary>
        static string GetString(Dictionary<string, object> map, string key) { object v; return map.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
    }
}
