/*
 * Stand-in for the WebView2 runtime and its WinForms control, where WebView2 does not exist: only the
 * types and members that AppWindow uses. The work is handed on to Debian's chromium, run headless
 * with the user-data folder given to CreateAsync and driven over the DevTools protocol. The control
 * shows the page's screencast and passes the mouse and the keys on to the page. Events are raised
 * on the control's UI thread, and chromium ends with the control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;
        public static void SetLoaderDllFolderPath(string folderPath) { }   // chromium needs no loader
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // browserExecutableFolder is ignored and nothing is checked here, whereas WebView2's
            // CreateAsync fails when no runtime can be found.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    // One chromium process and its DevTools connection; the page's calls carry its session.
    sealed class Chromium
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending =
            new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        internal Process Process;
        internal string Session;
        int lastId;
        internal event Action<string, Dictionary<string, object>> Event;   // the page's events, and the browser's

        internal async Task Start(string folder)
        {
            Directory.CreateDirectory(folder);
            Process = Process.Start(new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic " +
                "--no-first-run --disable-background-networking --disable-component-update --disable-sync " +
                "--remote-debugging-port=0 --user-data-dir=\"" + folder + "\" about:blank")
                { UseShellExecute = false, RedirectStandardError = true });
            var address = new TaskCompletionSource<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Process.StandardError.ReadLine()) != null)
                    if (line.StartsWith("DevTools listening on ")) address.TrySetResult(line.Substring(22));
                address.TrySetException(new InvalidOperationException("chromium ended"));
            }) { IsBackground = true }.Start();
            await socket.ConnectAsync(new Uri(await address.Task), CancellationToken.None);
            new Thread(Receive) { IsBackground = true }.Start();
            var target = await Call("Target.createTarget", new { url = "about:blank" }, true);
            Session = (string)(await Call("Target.attachToTarget", new { targetId = target["targetId"], flatten = true }, true))["sessionId"];
        }

        internal async Task<Dictionary<string, object>> Call(string method, object args = null, bool browser = false)
        {
            int id = Interlocked.Increment(ref lastId);
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending) pending[id] = done;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", args ?? new object() } };
            if (!browser) message["sessionId"] = Session;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(message));
            await sending.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { sending.Release(); }
            return await done.Task.ConfigureAwait(false);
        }

        void Receive()
        {
            var buffer = new byte[1 << 16];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var message = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                    object id, error;
                    if (!message.TryGetValue("id", out id)) { Event?.Invoke((string)message["method"], (Dictionary<string, object>)message["params"]); continue; }
                    TaskCompletionSource<Dictionary<string, object>> done;
                    lock (pending) { done = pending[(int)id]; pending.Remove((int)id); }
                    if (message.TryGetValue("error", out error)) done.SetException(new InvalidOperationException(Json.Serialize(error)));
                    else done.SetResult((Dictionary<string, object>)message["result"]);
                }
            }
            catch (Exception) { }   // the connection ended with chromium
        }

        internal void Close()
        {
            Call("Browser.close", null, true);
            if (!Process.WaitForExit(5000)) Process.Kill();
        }
    }

    public class CoreWebView2
    {
        internal readonly Chromium Chromium;
        readonly Control ui;
        const string Binding = "__webviewPostMessage";

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        CoreWebView2(Chromium chromium, Control ui)
        {
            Chromium = chromium;
            this.ui = ui;
            CookieManager = new CoreWebView2CookieManager(chromium);
        }

        internal static async Task<CoreWebView2> Start(string folder, Control ui)
        {
            var chromium = new Chromium();
            var core = new CoreWebView2(chromium, ui);
            chromium.Event += core.OnEvent;
            await chromium.Start(folder);
            core.Settings = new CoreWebView2Settings(chromium, (string)(await chromium.Call("Browser.getVersion", null, true))["userAgent"]);
            await chromium.Call("Page.enable");
            await chromium.Call("Runtime.enable");
            await chromium.Call("Runtime.addBinding", new { name = Binding });
            // The shim gives the page only postMessage and message events on chrome.webview;
            // WebView2's object also has members such as hostObjects.
            await chromium.Call("Page.addScriptToEvaluateOnNewDocument", new { source = "window.chrome = window.chrome || {};" +
                "chrome.webview = new EventTarget();" +
                "chrome.webview.postMessage = function (m) { " + Binding + "(JSON.stringify(m)); };" });
            // Chromium pauses frame documents as well under the Document resource type, so
            // NavigationStarting is also raised for iframes here, where WebView2 raises it for the
            // top page only.
            await chromium.Call("Fetch.enable", new { patterns = new[] { new { resourceType = "Document" } } });
            await chromium.Call("Target.setDiscoverTargets", new { discover = true }, true);
            return core;
        }

        // Raised on the UI thread, as WebView2 does; other events (screencast frames, targets) are not posted there.
        void OnEvent(string method, Dictionary<string, object> args)
        {
            Action raise = null;
            if (method == "Page.loadEventFired")
                raise = () => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
            else if (method == "Fetch.requestPaused")
                raise = () =>
                {
                    var e = new CoreWebView2NavigationStartingEventArgs { Uri = (string)((Dictionary<string, object>)args["request"])["url"] };
                    NavigationStarting?.Invoke(this, e);
                    if (e.Cancel) Chromium.Call("Fetch.failRequest", new { requestId = args["requestId"], errorReason = "Aborted" });
                    else Chromium.Call("Fetch.continueRequest", new { requestId = args["requestId"] });
                };
            else if (method == "Page.windowOpen")
                raise = () => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)args["url"] });
            else if (method == "Runtime.bindingCalled" && (string)args["name"] == Binding)
                raise = () => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = (string)args["payload"] });
            else if (method == "Target.targetCreated")
            {
                // A page gets no second window here: what it opens is closed at once.
                var target = (Dictionary<string, object>)args["targetInfo"];
                if (target.ContainsKey("openerId")) Chromium.Call("Target.closeTarget", new { targetId = target["targetId"] }, true);
            }
            if (raise != null) ui.BeginInvoke(raise);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Chromium.Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })
                .ContinueWith(t => (string)t.Result["identifier"]);
        }

        public void Navigate(string uri) { Chromium.Call("Page.navigate", new { url = uri }); }

        // The result as JSON, "null" where the script gave nothing.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var result = (Dictionary<string, object>)(await Chromium.Call("Runtime.evaluate",
                new { expression = javaScript, returnByValue = true, awaitPromise = true }))["result"];
            object value;
            return result.TryGetValue("value", out value) ? Chromium.Json.Serialize(value) : "null";
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Chromium.Call("Runtime.evaluate", new { expression =
                "chrome.webview.dispatchEvent(new MessageEvent('message', { data: " + webMessageAsJson + " }))" });
        }
    }

    public class CoreWebView2Settings
    {
        readonly Chromium chromium;
        string userAgent;
        internal CoreWebView2Settings(Chromium chromium, string userAgent) { this.chromium = chromium; this.userAgent = userAgent; }
        /// <summary>
        /// These settings are plain stored values that chromium never sees, while in WebView2 they
        /// take effect, for example turning DevTools or the context menu off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public string UserAgent
        {
            get { return userAgent; }
            set { userAgent = value; chromium.Call("Emulation.setUserAgentOverride", new { userAgent = value }); }
        }
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; internal set; }
        public string Value { get; set; }
        public string Domain { get; internal set; }
        public string Path { get; internal set; }
        public DateTime Expires { get; set; }      // DateTime.MinValue: a session cookie
    }

    public class CoreWebView2CookieManager
    {
        readonly Chromium chromium;
        internal CoreWebView2CookieManager(Chromium chromium) { this.chromium = chromium; }
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            return new CoreWebView2Cookie { Name = name, Value = value, Domain = domain, Path = path };
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            var args = new Dictionary<string, object> { { "name", cookie.Name }, { "value", cookie.Value }, { "domain", cookie.Domain }, { "path", cookie.Path } };
            if (cookie.Expires != DateTime.MinValue) args["expires"] = (cookie.Expires.ToUniversalTime() - Epoch).TotalSeconds;
            chromium.Call("Network.setCookie", args);
        }

        public void DeleteCookies(string name, string uri) { chromium.Call("Network.deleteCookies", new { name = name, url = uri }); }

        public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var found = (System.Collections.IEnumerable)(await chromium.Call("Network.getCookies", new { urls = new[] { uri } }))["cookies"];
            return found.Cast<Dictionary<string, object>>().Select(c => new CoreWebView2Cookie {
                Name = (string)c["name"], Value = (string)c["value"], Domain = (string)c["domain"], Path = (string)c["path"],
                Expires = Convert.ToDouble(c["expires"]) < 0 ? DateTime.MinValue : Epoch.AddSeconds(Convert.ToDouble(c["expires"])).ToLocalTime()
            }).ToList();
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Carries no IsSuccess, WebErrorStatus or NavigationId, unlike WebView2's arguments.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        /// <summary>
        /// This stub never reads Handled: the opened target is closed whatever a handler sets,
        /// whereas WebView2 opens its own popup window when Handled stays false.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        // Throws, as WebView2 does, when the page did not post a string.
        public string TryGetWebMessageAsString()
        {
            var text = Chromium.Json.DeserializeObject(WebMessageAsJson) as string;
            if (text == null) throw new ArgumentException("The message is not a string.");
            return text;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Only the control's BackColor is set, which shows until the first screencast frame covers
        /// it; WebView2 sets the page's default background instead.
        /// </summary>
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = await CoreWebView2.Start(environment.UserDataFolder, this);
            CoreWebView2.Chromium.Event += OnFrame;
            MouseDown += (s, e) => { Focus(); Mouse("mousePressed", e); };
            MouseUp += (s, e) => Mouse("mouseReleased", e);
            MouseMove += (s, e) => Mouse("mouseMoved", e);
            MouseWheel += (s, e) => Call("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });
            KeyDown += (s, e) => Call("Input.dispatchKeyEvent", new { type = "rawKeyDown", key = Key(e.KeyCode), windowsVirtualKeyCode = (int)e.KeyCode });
            KeyUp += (s, e) => Call("Input.dispatchKeyEvent", new { type = "keyUp", key = Key(e.KeyCode), windowsVirtualKeyCode = (int)e.KeyCode });
            KeyPress += (s, e) => Call("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString() });
            OnResize(EventArgs.Empty);
            await CoreWebView2.Chromium.Call("Page.startScreencast", new { format = "jpeg", quality = 85 });
        }

        void Call(string method, object args) { if (CoreWebView2 != null) CoreWebView2.Chromium.Call(method, args); }

        void Mouse(string type, MouseEventArgs e)
        {
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : "none";
            Call("Input.dispatchMouseEvent", new { type = type, x = e.X, y = e.Y, button = button, clickCount = type == "mouseMoved" ? 0 : 1 });
        }

        static string Key(Keys key)
        {
            if (key >= Keys.Left && key <= Keys.Down) return "Arrow" + key;
            if (key == Keys.Enter) return "Enter";
            if (key == Keys.Back) return "Backspace";
            return key.ToString();
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width > 0 && Height > 0)
                Call("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
        }

        void OnFrame(string method, Dictionary<string, object> args)
        {
            if (method != "Page.screencastFrame") return;
            CoreWebView2.Chromium.Call("Page.screencastFrameAck", new { sessionId = args["sessionId"] });
            var frame = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)args["data"])));
            BeginInvoke((Action)(() =>
            {
                Image before = BackgroundImage;
                BackgroundImage = frame;
                if (before != null) before.Dispose();
            }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Chromium.Close();
            base.Dispose(disposing);
        }
    }
}
