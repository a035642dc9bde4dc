/*
 * Hosts the app's page in a WinForms window with a WebView2 control, either as the single main
 * window or as a popup opened by the page. The constructor builds a splash label and sizes the
 * main window from saved settings. Load runs InitAsync, which creates one shared browser
 * environment, configures the control, wires its events, injects a boot object and navigates.
 * Messages from the page arrive in OnMessage, which tracks readiness, unsaved changes and replies
 * to a numbered close request. Closing the main window waits for the page's approval or a watchdog
 * prompt. It then stops the server, saves the window geometry and closes every other window in the
 * static All list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsApp = System.Windows.Forms.Application;

namespace OOBooks
{
    // ════════════════════════════════════════════════════════════════════════
    // The native window around the book.
    // ════════════════════════════════════════════════════════════════════════

    internal class HostForm : Form
    {
        /// <summary>
        /// Assigned by the constructor of a window created with main set to true.
        /// </summary>
        public static HostForm Main;
        /// <summary>
        /// Created once by the first InitAsync and reused by every later window, so all windows
        /// share one user data folder under Shell.StateDir.
        /// </summary>
        private static CoreWebView2Environment Env;

        private readonly bool isMain;
        private readonly string startUrl;
        private readonly WebView2 web;
        /// <summary>
        /// Client ids reported by "ready" messages, without duplicates; the ids of every open
        /// window are gathered and passed to Shell.Server.Stop when the main window closes.
        /// </summary>
        public readonly List<string> ClientIds = new List<string>();
        private readonly Label splash;
        private readonly System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer();
        /// <summary>
        /// pageReady is set by "ready" and cleared on reload; closeApproved lets OnFormClosing
        /// close without asking the page; negotiating covers the time from a close request to its
        /// reply or watchdog; gotProgress silences the watchdog; blockingShutdown records a
        /// registered shutdown block reason.
        /// </summary>
        private bool pageReady, closeApproved, negotiating, gotProgress, blockingShutdown;
        /// <summary>
        /// closeId grows with each close request, and replies carrying any other id are ignored;
        /// dirtyCount and dirtyTitles hold the latest "dirty" report.
        /// </summary>
        private int closeId, dirtyCount;
        private string dirtyTitles = "";

        public event Action Initialized;
        /// <summary>
        /// Raised with every parsed page message, before the built-in handling in OnMessage;
        /// exceptions thrown by listeners are logged and do not stop that handling.
        /// </summary>
        public event Action<Dictionary<string, object>> Message;

        public CoreWebView2 Core { get { return web.CoreWebView2; } }
        public bool Headless;

        /// <summary>
        /// Creates the window and control handles without showing the form, then starts
        /// initialisation.
        /// </summary>
        public void StartHeadless()
        {
            Headless = true;
            ShowInTaskbar = false;
            CreateControl();
            IntPtr h = Handle; // controls must be parented for async calls to marshal back
            web.CreateControl();
            InitAsync();
        }

        /// <summary>
        /// Needs the core to exist, so call it only after Initialized; the task's string is the
        /// script result encoded as JSON.
        /// </summary>
        public Task<string> Eval(string js)
        {
            return web.CoreWebView2.ExecuteScriptAsync(js);
        }

        /// <summary>
        /// Only starts a negotiation; the window closes later if the page replies ok, sends "exit",
        /// or the user confirms at the watchdog prompt.
        /// </summary>
        public void AskClose()
        {
            RequestClose("exit");
        }

        /// <summary>
        /// Skips the page negotiation, but for the main window OnFormClosing still stops the server
        /// and saves the settings.
        /// </summary>
        public void ForceClose()
        {
            closeApproved = true;
            Close();
        }

        /// <summary>
        /// Used for the form, the WebView2 default background and the splash, so all three match
        /// while the page loads.
        /// </summary>
        static readonly System.Drawing.Color Desk = System.Drawing.Color.FromArgb(233, 239, 246);
        /// <summary>
        /// Every HostForm constructed and not yet closed; OnFormClosed removes each one.
        /// </summary>
        static readonly List<HostForm> All = new List<HostForm>();

        public HostForm(bool main, string url)
        {
            isMain = main;
            startUrl = url;
            Text = "OO Books";
            BackColor = Desk;
            KeyPreview = false;

            // If the icon can't be extracted, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(WinFormsApp.ExecutablePath); } catch { }

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Desk;

            splash = new Label();
            splash.Dock = DockStyle.Fill;
            splash.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            splash.BackColor = Desk;
            splash.ForeColor = System.Drawing.Color.FromArgb(43, 86, 121);
            splash.Font = new System.Drawing.Font("Segoe UI", 13f);
            splash.Text = "Opening OO Books…";

            Controls.Add(web);
            Controls.Add(splash);
            // The splash is added last and brought to front, so it covers the browser until
            // "ready" arrives or the fallback timer fires.
            splash.BringToFront();

            if (!main) splash.Visible = false;

            watchdog.Tick += OnWatchdog;
            All.Add(this);

            if (main)
            {
                Main = this;
                ShellSettings s = Shell.Settings;
                System.Drawing.Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // The saved size is clamped to the primary working area: a saved 1600×1000 on a
                // 1366×728 area becomes 1366×728.
                Size = new System.Drawing.Size(Math.Min(s.W, wa.Width), Math.Min(s.H, wa.Height));
                var r = new System.Drawing.Rectangle(s.X, s.Y, Size.Width, Size.Height);
                bool visible = false;
                // The saved position is used only if its rectangle overlaps some screen's working
                // area and X is not int.MinValue; otherwise the window is centred.
                foreach (Screen sc in Screen.AllScreens)
                    if (sc.WorkingArea.IntersectsWith(r) && s.X != int.MinValue) visible = true;
                if (visible) { StartPosition = FormStartPosition.Manual; Location = new System.Drawing.Point(s.X, s.Y); }
                else StartPosition = FormStartPosition.CenterScreen;
                // Also maximised when the primary working area is smaller than 1400 wide or 900
                // high, whatever was saved.
                if (s.Maximized || wa.Width < 1400 || wa.Height < 900) WindowState = FormWindowState.Maximized;

                // Until the page is ready, each server output line is shown under the splash text,
                // cut to 120 characters plus an ellipsis, and set through Ui so the label is
                // changed on the window's thread.
                Shell.Server.LastLine += line => {
                    if (!pageReady) Ui(() => splash.Text = "Opening OO Books…\n\n" + (line.Length > 120 ? line.Substring(0, 120) + "…" : line));
                };
                // Each server state change is forwarded to the page as a "server" message.
                Shell.Server.StateChanged += (state, detail) => Ui(() =>
                    PostJson(new Dictionary<string, object> { { "type", "server" }, { "state", state }, { "detail", detail } }));
            }
            else
            {
                StartPosition = FormStartPosition.CenterParent;
                Size = new System.Drawing.Size(900, 700);
            }

            Load += async (s, e) => await InitAsync();
        }

        /// <summary>
        /// Queues the action on the window's thread; it is dropped without notice when the handle
        /// is missing or the form is disposed, and any exception is swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// A setting the installed runtime rejects throws; it is logged and skipped so the
        /// remaining settings are still applied.
        /// </summary>
        private static void Try(Action a) { try { a(); } catch (Exception e) { Log.Shell("setting not available: " + e.Message); } }

        private async Task InitAsync()
        {
            try
            {
                if (Env == null)
                    Env = await CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(Shell.StateDir, "webview2"),
                        new CoreWebView2EnvironmentOptions());
                await web.EnsureCoreWebView2Async(Env);
            }
            catch (Exception e)
            {
                // On failure the main window is marked approved, so OnFormClosing does not
                // negotiate, and hands over to Shell.FallbackAfterWebViewFailure before closing; a
                // popup just closes.
                Log.Shell("WebView2 failed: " + e);
                if (isMain) { closeApproved = true; Shell.FallbackAfterWebViewFailure(); Close(); }
                else Close();
                return;
            }

            var cw = web.CoreWebView2;

            CoreWebView2Settings st = cw.Settings;
            Try(() => st.AreBrowserAcceleratorKeysEnabled = false);
            Try(() => st.AreDevToolsEnabled = Shell.DevTools);
            Try(() => st.IsStatusBarEnabled = false);
            Try(() => st.IsGeneralAutofillEnabled = false);
            Try(() => st.IsPasswordAutosaveEnabled = false);
            Try(() => st.IsSwipeNavigationEnabled = false);
            Try(() => st.IsPinchZoomEnabled = false);
            Try(() => st.IsBuiltInErrorPageEnabled = false);
            Try(() => st.IsZoomControlEnabled = true);
            Try(() => cw.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light);
            // Only the main window restores a saved zoom, and only when it differs from 1.0 by
            // more than 0.01.
            if (isMain && Math.Abs(Shell.Settings.Zoom - 1.0) > 0.01)
                Try(() => web.ZoomFactor = Shell.Settings.Zoom);

            cw.NavigationStarting += OnNavigationStarting;
            cw.NewWindowRequested += OnNewWindowRequested;
            // A page-initiated window.close() closes this form without a close negotiation.
            cw.WindowCloseRequested += (s, e) => { closeApproved = true; Ui(Close); };
            cw.WebMessageReceived += OnMessage;
            cw.DownloadStarting += OnDownloadStarting;
            // Only clipboard reading is allowed; every other permission is refused.
            cw.PermissionRequested += (s, e) => e.State = e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            cw.ContextMenuRequested += OnContextMenu;
            cw.ProcessFailed += OnProcessFailed;
            // The page title becomes the window caption unless it is empty or begins with "http".
            cw.DocumentTitleChanged += (s, e) => { string t = cw.DocumentTitle; if (!string.IsNullOrEmpty(t) && !t.StartsWith("http")) Text = t; };

            cw.NavigationCompleted += (s, e) => {
                if (isMain)
                {
                    // The page posts "ready" itself once it can answer; this is only a fallback
                    // so a broken app is not stuck behind its splash forever.
                    var t = new System.Windows.Forms.Timer(); t.Interval = 20000;
                    // Each completed navigation starts its own 20-second timer, which disposes
                    // itself after hiding the splash.
                    t.Tick += (a, b) => { t.Stop(); t.Dispose(); splash.Visible = false; };
                    t.Start();
                }
            };

            // Registered for every document this control creates, so window.OO_SHELL exists before
            // the page's own scripts run, including after reloads.
            var boot = new Dictionary<string, object>();
            boot.Add("host", "webview2");
            boot.Add("version", Shell.Version);
            boot.Add("runtime", Shell.RuntimeVersion);
            boot.Add("owned", Shell.Server.Mode == "owned");
            boot.Add("mode", Shell.Server.Mode);
            boot.Add("port", Shell.Port);
            boot.Add("main", isMain);

            await cw.AddScriptToExecuteOnDocumentCreatedAsync("window.OO_SHELL=" + Json.Write(boot) + ";");
            // Raised once the core is ready; OnNewWindowRequested relies on this to hand the
            // popup's core to the runtime.
            var handler = Initialized;
            if (handler != null) handler();
            // Popups are built with a null URL, so they never navigate themselves; their content
            // arrives through NewWindow.
            if (startUrl != null) cw.Navigate(startUrl);
            if (isMain && Shell.Server.Mode == "legacy") PostJson(new Dictionary<string, object> { { "type", "server" }, { "state", "legacy" }, { "detail", "" } });
        }

        /// <summary>Whether a URL belongs to the app: the remote base when one is set, otherwise
        /// the loopback server on our port.</summary>
        private bool IsOurs(Uri u)
        {
            if (u == null) return false;
            if (Shell.RemoteBase != null)
                return Uri.Compare(u, Shell.RemoteBase, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            return (u.Scheme == "http" || u.Scheme == "https")
                && (u.Host == "127.0.0.1" || u.Host == "localhost")
                && u.Port == Shell.Port;
        }

        /// <summary>
        /// Silently ignores anything that isn't an absolute http, https or mailto URL; shell
        /// execution hands the URL to the system's default handler.
        /// </summary>
        public static void OpenExternal(string url)
        {
            Uri u; if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto") return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception e) { Log.Shell("could not open " + url + ": " + e.Message); }
        }

        // ────────────────────── Navigation and chrome ──────────────────────

        private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            // Back and forward navigations are always cancelled.
            if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward) { e.Cancel = true; return; }
            if (e.Uri == null || e.Uri.StartsWith("about:") || e.Uri.StartsWith("data:")) return;
            // An unparseable URI leaves u null, so IsOurs returns false and the navigation is
            // cancelled; OpenExternal then rejects it too.
            Uri u; Uri.TryCreate(e.Uri, UriKind.Absolute, out u);
            if (!IsOurs(u)) { e.Cancel = true; OpenExternal(e.Uri); }
        }

        private void OnNewWindowRequested(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Links outside the app open in the desktop browser; blank and own pages open in a
            // window of this instance.
            Uri u; Uri.TryCreate(e.Uri ?? "", UriKind.Absolute, out u);
            // A missing or about:blank URL counts as blank and opens in a new window of this
            // instance.
            bool isBlank = string.IsNullOrEmpty(e.Uri) || e.Uri == "about:blank";
            if (!isBlank && !IsOurs(u)) { e.Handled = true; OpenExternal(e.Uri); return; }

            // The deferral keeps the runtime waiting until the popup's core exists; the popup has
            // not navigated, which NewWindow requires.
            CoreWebView2Deferral def = e.GetDeferral();
            var popup = new HostForm(false, null);
            try
            {
                CoreWebView2WindowFeatures f = e.WindowFeatures;
                if (f.HasSize && f.Width > 50 && f.Height > 50)
                    popup.Size = new System.Drawing.Size((int)f.Width + 16, (int)f.Height + 39);
                if (f.HasPosition) { popup.StartPosition = FormStartPosition.Manual; popup.Location = new System.Drawing.Point((int)f.Left, (int)f.Top); }
            } catch { }
            // The deferral is completed in finally even if assigning NewWindow fails, so the
            // runtime is never left waiting.
            popup.Initialized += () => {
                try { e.NewWindow = popup.Core; e.Handled = true; }
                catch (Exception x) { Log.Shell("popup: " + x.Message); }
                finally { def.Complete(); }
            };
            // Showing the popup owned by this window raises its Load, which runs InitAsync and, in
            // turn, Initialized.
            popup.Show(this);
        }

        private void OnDownloadStarting(object s, CoreWebView2DownloadStartingEventArgs e)
        {
            // Ask where a downloaded file should go.
            CoreWebView2Deferral def = e.GetDeferral();
            // The dialog runs on the window's thread; the deferral is completed in finally whether
            // the user saves, cancels or an error is logged.
            Ui(() => {
                try
                {
                    string name = Path.GetFileName(e.ResultFilePath);
                    // ".oobooks.db" is kept whole because Path.GetExtension would give ".db":
                    // "x.oobooks.db" maps to ".oobooks.db" and "Report.CSV" to ".csv".
                    string ext = name.EndsWith(".oobooks.db", StringComparison.OrdinalIgnoreCase) ? ".oobooks.db" : Path.GetExtension(name).ToLowerInvariant();
                    using (var d = new SaveFileDialog())
                    {
                        d.FileName = name;
                        d.OverwritePrompt = true;
                        d.AddExtension = true;
                        d.Filter = ext == ".oobooks.db" ? "OO Books backup (*.oobooks.db)|*.oobooks.db"
                            : ext == ".csv" ? "CSV file (*.csv)|*.csv"
                            : ext == ".iif" ? "QuickBooks IIF file (*.iif)|*.iif"
                            : ext == ".pdf" ? "PDF file (*.pdf)|*.pdf"
                            : ext == ".html" ? "Web page (*.html)|*.html"
                            : "All files (*.*)|*.*";
                        string last;
                        // The last folder used for this extension is offered if it still exists;
                        // otherwise the folder the runtime proposed.
                        d.InitialDirectory = Shell.Settings.LastDirs.TryGetValue(ext, out last) && Directory.Exists(last)
                            ? last : Path.GetDirectoryName(e.ResultFilePath);
                        if (d.ShowDialog(this) == DialogResult.OK)
                        {
                            e.ResultFilePath = d.FileName;
                            e.Handled = true;
                            // The chosen folder is remembered per extension and saved right away.
                            Shell.Settings.LastDirs[ext] = Path.GetDirectoryName(d.FileName);
                            Shell.Settings.Save();
                        }
                        else e.Cancel = true;
                    }
                }
                catch (Exception ex) { Log.Shell("download: " + ex.Message); }
                finally { def.Complete(); }
            });
        }

        /// <summary>
        /// Context menu items kept by name, compared without regard to case; names starting with
        /// "spell" are kept as well.
        /// </summary>
        private static readonly HashSet<string> MenuOk = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll", "emoji", "undo", "redo" };

        private void OnContextMenu(object s, CoreWebView2ContextMenuRequestedEventArgs e)
        {
            IList<CoreWebView2ContextMenuItem> items = e.MenuItems;
            // Walks backwards so RemoveAt never shifts an item still to be visited; a separator is
            // dropped only when the next item is also a separator.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                string n = items[i].Name ?? "";
                if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator)
                {
                    if (i + 1 < items.Count && items[i + 1].Kind == CoreWebView2ContextMenuItemKind.Separator) items.RemoveAt(i);
                    continue;
                }
                if (!MenuOk.Contains(n) && !n.StartsWith("spell", StringComparison.OrdinalIgnoreCase)) { items.RemoveAt(i); continue; }
            }
            // Removals can leave separators next to each other or at the ends, so these passes
            // collapse runs and trim both ends. For back, separator, copy, separator, separator,
            // print, only copy remains.
            for (int i = items.Count - 2; i >= 0; i--)
                if (items[i].Kind == CoreWebView2ContextMenuItemKind.Separator &&
                    items[i + 1].Kind == CoreWebView2ContextMenuItemKind.Separator) items.RemoveAt(i);
            while (items.Count > 0 && items[0].Kind == CoreWebView2ContextMenuItemKind.Separator) items.RemoveAt(0);
            while (items.Count > 0 && items[items.Count - 1].Kind == CoreWebView2ContextMenuItemKind.Separator) items.RemoveAt(items.Count - 1);
        }

        private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Shell("WebView2 process failed: " + e.ProcessFailedKind);
            // Only render exit, browser exit and an unresponsive renderer prompt the user; other
            // failure kinds are only logged.
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited
                && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited
                && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive) return;

            Ui(() => {
                DialogResult r = MessageBox.Show(this,
                    "OO Books stopped unexpectedly. Reload it?\n\nWindows that were open are gone; every recorded transaction is safe.",
                    "OO Books", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                // Reload is offered only while the browser process survives; a browser exit or a
                // No answer closes the window without negotiation.
                if (r == DialogResult.Yes && e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    // Clearing pageReady lets OnFormClosing close without asking the page until it
                    // reports ready again.
                    pageReady = false;
                    try { web.CoreWebView2.Reload(); } catch { }
                }
                else { closeApproved = true; Close(); }
            });
        }

        // ──────────────────── Page ⇄ host negotiation ─────────────────────

        public void PostJson(Dictionary<string, object> m)
        {
            // Does nothing before the core exists; posting errors are logged and never thrown.
            try { if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Write(m)); }
            catch (Exception e) { Log.Shell("post: " + e.Message); }
        }

        private void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> m;
            // Messages that don't parse as a JSON object are ignored entirely, including by
            // Message listeners.
            try { m = Json.Obj(e.WebMessageAsJson); } catch { return; }
            if (m == null) return;

            var handler = Message;
            if (handler != null) { try { handler(m); } catch (Exception x) { Log.Shell("message listener: " + x.Message); } }

            string type = Json.Str(m, "type");
            switch (type)
            {
                case "ready":
                    pageReady = true;
                    splash.Visible = false;
                    string cid = Json.Str(m, "client");
                    // Each loaded page reports its client id once; repeats are not added again.
                    if (cid != null && !ClientIds.Contains(cid)) ClientIds.Add(cid);
                    break;

                case "dirty":
                    // Each report replaces the previous one; a missing count counts as zero, which
                    // lets a shutdown proceed.
                    dirtyCount = Json.Int(m, "count", 0);
                    dirtyTitles = string.Join(", ", Json.Strs(m, "titles"));
                    break;

                case "close-progress":
                    // Progress for the current request stops the watchdog, so the user is not
                    // asked to force close, but negotiating stays true until the reply.
                    if (Json.Int(m, "id", -1) == closeId) { gotProgress = true; watchdog.Stop(); }
                    break;

                case "close-reply":
                    if (Json.Int(m, "id", -1) != closeId) break;
                    negotiating = false; watchdog.Stop();
                    // The shutdown block is released on any reply for the current id, even when
                    // the page refuses; a refusal leaves the window open.
                    if (blockingShutdown) { NativeMethods.ShutdownBlockReasonDestroy(Handle); blockingShutdown = false; }
                    if (Json.Bool(m, "ok")) { closeApproved = true; Ui(Close); }
                    break;

                case "exit":
                    // "exit" closes the window at once, without a close request.
                    closeApproved = true;
                    Ui(Close);
                    break;

                case "get-settings":
                    SendSettings();
                    break;

                case "setting":
                    string key = Json.Str(m, "key");
                    // The value is read as a boolean; on failure the error is posted and the
                    // current settings are still sent so the page shows the real state.
                    try { Shell.ApplySetting(key, Json.Bool(m, "value")); }
                    catch (Exception x) { PostJson(new Dictionary<string, object> { { "type", "settings-error" }, { "error", x.Message } }); }
                    SendSettings();
                    break;

                case "open-external":
                    OpenExternal(Json.Str(m, "url"));
                    break;
            }
        }

        private void SendSettings()
        {
            // A snapshot of the shell settings and versions; an unknown Node version is sent as an
            // empty string.
            PostJson(new Dictionary<string, object>
            {
                { "type", "settings" },
                { "keepServerRunning", Shell.Settings.KeepServerRunning },
                { "startWithWindows", ShellSettings.StartWithWindows },
                { "serverMode", Shell.Server.Mode },
                { "node", Shell.Server.NodeVersion ?? "" },
                { "runtime", Shell.RuntimeVersion },
                { "version", Shell.Version },
            });
        }

        /// <summary>
        /// Restores and brings the window to the front; a non-empty co is forwarded to the page as
        /// an "activate" message.
        /// </summary>
        public void ActivateFromSecond(string co)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            NativeMethods.SetForegroundWindow(Handle);
            if (!string.IsNullOrEmpty(co)) PostJson(new Dictionary<string, object> { { "type", "activate" }, { "co", co } });
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Alt+F4 must still close the window even while the page has focus.
            if (keyData == (Keys.Alt | Keys.F4)) { Ui(Close); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ─────────────────────────── Closing ───────────────────────────────

        private void RequestClose(string reason)
        {
            // Raising the id makes replies to earlier requests stale; the watchdog restarts its
            // 3000 ms wait.
            negotiating = true; gotProgress = false;
            closeId++;
            PostJson(new Dictionary<string, object> { { "type", "close-request" }, { "id", closeId }, { "reason", reason } });
            watchdog.Stop();
            watchdog.Interval = 3000;
            watchdog.Start();
        }

        private void OnWatchdog(object s, EventArgs e)
        {
            // Fires once per request and stays silent if the negotiation already ended or the page
            // reported progress.
            watchdog.Stop();
            if (!negotiating || gotProgress) return;
            // A headless window only logs and ends the negotiation; it stays open.
            if (Headless) { Log.Shell("page did not answer the close request in 3 s"); negotiating = false; return; }
            DialogResult r = MessageBox.Show(this,
                "OO Books is not answering. Close it anyway?\n\n"
                + "Changes you have not saved in open windows will be lost.",
                "OO Books", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // No is the default button; either answer ends the negotiation, so a later close
            // attempt sends a new request.
            negotiating = false;
            if (r == DialogResult.Yes) { closeApproved = true; Close(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the main window negotiates; popups close immediately.
            if (!isMain) { base.OnFormClosing(e); return; }

            // Closing proceeds without asking the page when already approved, when the page never
            // became ready, when the core is missing, or when Task Manager closes it.
            bool ready = closeApproved || !pageReady || web.CoreWebView2 == null
                         || e.CloseReason == CloseReason.TaskManagerClosing;

            // During a Windows shutdown, a clean page lets the window close; unsaved changes
            // cancel the close, register a block reason, restore the window and start at most one
            // negotiation.
            if (!ready && e.CloseReason == CloseReason.WindowsShutDown)
            {
                // At shutdown only unsaved changes hold the window open.
                if (dirtyCount == 0) ready = true;
                else
                {
                    e.Cancel = true;
                    // Tell Windows why shutdown is being held up.
                    blockingShutdown = NativeMethods.ShutdownBlockReasonCreate(Handle,
                        "You have unsaved changes in " + (dirtyTitles.Length > 0 ? dirtyTitles : "OO Books"));
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Activate();
                    if (!negotiating) RequestClose("shutdown");
                    return;
                }
            }

            // An ordinary close is cancelled and sent to the page; repeated attempts while
            // negotiating only bring the window forward.
            if (!ready)
            {
                e.Cancel = true;
                if (negotiating) { Activate(); return; }
                RequestClose("exit");
                return;
            }

            var others = new List<string>();
            // Client ids from every open window, this one included, go to the server stop.
            foreach (HostForm f in All) others.AddRange(f.ClientIds);
            if (e.CloseReason != CloseReason.WindowsShutDown)
            {
                // If the stop is refused, the close is cancelled and approval is reset, so the
                // next attempt asks the page again; headless windows pass no owner window.
                if (!Shell.Server.Stop(Shell.Settings.KeepServerRunning, others, Headless ? null : (IWin32Window)this))
                {
                    e.Cancel = true;
                    closeApproved = false;
                    return;
                }
            }
            // At Windows shutdown the server is stopped without an owner window and its result is
            // ignored, so it cannot hold the window open.
            if (e.CloseReason == CloseReason.WindowsShutDown)
                Shell.Server.Stop(Shell.Settings.KeepServerRunning, others, null);

            try
            {
                ShellSettings s = Shell.Settings;
                s.Maximized = WindowState == FormWindowState.Maximized;
                // RestoreBounds is used when the window is maximised or minimised, so the saved
                // rectangle is the normal-state one.
                System.Drawing.Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                s.X = b.X; s.Y = b.Y; s.W = b.Width; s.H = b.Height;
                // Reading the zoom may fail once the core is gone; any failure in this block is
                // ignored so the close still goes ahead.
                try { s.Zoom = web.ZoomFactor; } catch { }
                s.Save();
            }
            catch { }

            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // This window leaves All before the others are closed, so the loop below never closes
            // it a second time.
            All.Remove(this);
            if (isMain)
            {
                // Closing the main window closes any other OO Books windows that are open.
                foreach (HostForm f in All.ToArray()) { try { f.Close(); } catch { } }
            }
            base.OnFormClosed(e);
        }
    }
}
