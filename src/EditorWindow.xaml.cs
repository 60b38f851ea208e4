/*
 * Hosts one project's editor page in its own WebView2 control. The constructor stores the main
 * window's bridge, the project and the revision, then starts the asynchronous setup. That setup
 * builds a second bridge bound to this window's browser, copies the shared folder and current user
 * into it, exposes it to script and navigates to the editor page. Closing the window tells that
 * bridge the review is over and releases the browser.
 */
using System;
using System.IO;
using System.Windows;

using Microsoft.Web.WebView2.Core;
using ProofreadingApp.Bridge;

namespace ProofreadingApp
{
    public partial class EditorWindow : Window
    {
        /// <summary>
        /// Bridge owned by the main window; it is only read here, for its shared folder path and
        /// current user.
        /// </summary>
        private ProofreadingBridge _bridge;
        /// <summary>
        /// Bridge for this window's page. It stays null until setup gets past the awaits that
        /// create the browser, and the Closed handler relies on that.
        /// </summary>
        private ProofreadingBridge _editorBridge;
        private int _projectId;
        private int _revision;

        public EditorWindow(ProofreadingBridge bridge, int projectId, int revision = -1)
        {
            _bridge = bridge;
            _projectId = projectId;
            _revision = revision;
            InitializeComponent();
            // Runs synchronously only up to its first await, so the constructor goes on to attach
            // the Closed handler before the browser is ready.
            InitializeWebViewAsync();
            this.Closed += (s, e) => {
                // Skipped when setup failed or had not yet created the editor bridge, so no
                // review-finished notice is sent for a page that never loaded.
                if (_editorBridge != null)
                {
                    _editorBridge.NotifyReviewFinished(_projectId);
                }

                if (webView != null)
                {
                    try {
                        if (webView.CoreWebView2 != null)
                        {
                            webView.CoreWebView2.Stop();
                        }
                        webView.Dispose();
                    } catch {}
                }
            };
        }

        private async void InitializeWebViewAsync()
        {
            try
            {
                this.Title = "L-Proof エディタ";
                
                string appDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L-Proof");
                string userDataFolder = Path.Combine(appDataRoot, "WebViewCache");
                
                if (!Directory.Exists(userDataFolder)) Directory.CreateDirectory(userDataFolder);
                
                // Uses the same user data folder as the main window, so both windows share one
                // browser profile and cache on disk.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await webView.EnsureCoreWebView2Async(env);

                webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                _editorBridge = new ProofreadingBridge();
                string sharedPath = _bridge.SharedFolderPath;
                // No capture view is passed, unlike the main window's bridge.
                _editorBridge.Initialize(sharedPath, webView.CoreWebView2, null); 
                _editorBridge.MarkAsInitialized();
                _editorBridge.IsEditorMode = true;
                _editorBridge.LastOpenedProjectId = _projectId;
                _editorBridge.CurrentUser = _bridge.CurrentUser;

                // ログイン情報をJSに流し込む
                var userJson = Newtonsoft.Json.JsonConvert.SerializeObject(_editorBridge.CurrentUser);
                // Registered before navigation so every document in this view, the editor page
                // included, has the user object before its own scripts run.
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($"window.LOGGED_IN_USER = {userJson};");

                webView.CoreWebView2.AddHostObjectToScript("bridge", _editorBridge);

                string assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalAssets");
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("local.assets", assetsPath, CoreWebView2HostResourceAccessKind.DenyCors);
                // Page requests to local.data read files straight from the main bridge's shared
                // folder.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("local.data", _bridge.SharedFolderPath, CoreWebView2HostResourceAccessKind.DenyCors);

                // The revision goes into the query as is, so -1 reaches the page too. The tick
                // count makes each URL unique, so a cached copy of the page is not reused.
                webView.Source = new Uri($"https://local.assets/editor.html?projectId={_projectId}&revision={_revision}&t={DateTime.Now.Ticks}");
                
                webView.NavigationCompleted += (s, e) => {
                    webView.Focus();
                };

                // A revision of -1 is shown as the latest one.
                txtStatus.Text = $"プロジェクトID: {_projectId} (Rev: {(_revision == -1 ? "最新" : _revision.ToString())}) を表示中";
            }
            catch (Exception ex)
            {
                // On failure the window stays open without a working page, and its Closed handler
                // still runs when it closes.
                MessageBox.Show($"エディタ初期化エラー: {ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
