// Stand-in for the Microsoft.Web.WebView2 control and its browser runtime, which cannot run here: under
// Mono the real control crashes at its first paint (Win32 BeginPaint) and no WebView2 Runtime exists on
// Linux. Only what MainForm calls is here. Nothing is rendered and no script runs; the page's side is
// this process's standard input and output: each line read from standard input is a message that the
// page posts, and each PostWebMessageAsJson is written to standard output as one line.
// Windows builds use the real NuGet package instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        CoreWebView2 core;
        // As with the real control, the property may be read on the UI thread only.
        public CoreWebView2 CoreWebView2 { get { if (InvokeRequired) throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread."); return core; } }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (core == null) core = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

// NewWindowRequested and PermissionRequested come only from a real page.
#pragma warning disable CS0067
namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { return Task.FromResult(new CoreWebView2Environment()); }
    }
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    public class CoreWebView2 {
        static readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        readonly Control host;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string source; Thread reader;
        internal CoreWebView2(Control host) { this.host = host; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }
        public void Navigate(string uri) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e); if (e.Cancel) return;
            Uri u; string folder; if (!System.Uri.TryCreate(uri, UriKind.Absolute, out u) || !folders.TryGetValue(u.Host, out folder)) return;
            if (!File.Exists(Path.Combine(folder, System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')))) return;
            // The page is loaded: from now on standard input carries its messages.
            source = uri; if (reader != null) return;
            reader = new Thread(ReadMessages) { IsBackground = true }; reader.Start();
        }
        public void PostWebMessageAsJson(string webMessageAsJson) { lock (output) output.WriteLine(webMessageAsJson); }
        void ReadMessages() {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)); string line;
            while ((line = input.ReadLine()) != null) {
                var e = new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line };
                host.BeginInvoke(new Action(delegate { WebMessageReceived?.Invoke(this, e); }));
            }
        }
    }
}
