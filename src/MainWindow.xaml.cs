/*
 * Main application window. It creates the shared bridge, prepares two WebView2 controls on one
 * browser environment, loads the start page from local files and connects the database in the
 * background. The bridge raises an event for each editor window it opens, and this window keeps
 * those windows in a list so that closing it closes them all. Status text follows each setup step,
 * and database results and sync-conflict warnings are posted back to the UI thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using ProofreadingApp.Bridge;
using WindowsApplication = System.Windows.Application;

namespace ProofreadingApp
{
    public partial class MainWindow : Window
    {
        private ProofreadingBridge _bridge;
        /// <summary>
        /// Editors currently open. The bridge event adds entries and each editor's own Closed
        /// handler removes them.
        /// </summary>
        private List<Window> _openedEditors = new List<Window>();

        public MainWindow()
        {
            try {
                // Created before InitializeComponent so the bridge exists when the asynchronous
                // setup below reads it.
                _bridge = new ProofreadingBridge();
                InitializeComponent();
                // Returns at its first await, so the event subscription and Closed handler below
                // are attached before the browser is ready.
                InitializeWebViewAsync();
                
                // ブリッジのイベントを購読して、管理リストに追加
                _bridge.EditorWindowOpened += (win) => {
                    _openedEditors.Add(win);
                    // Removing on close keeps the list from holding windows the user has already
                    // closed.
                    win.Closed += (s, e) => _openedEditors.Remove(win);
                };

                this.Closed += (s, e) => {
                    // メインウィンドウが閉じられたら、開いている全エディタを閉じる
                    // ToArray() でコピーを取ってから閉じる（閉じる際にリストから削除されるため）
                    foreach (var editor in _openedEditors.ToArray()) {
                        try { editor.Close(); } catch { }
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
            } catch (Exception ex) {
                // Any failure while building the window ends the whole application rather than
                // leaving a half-built window.
                System.Windows.MessageBox.Show($"起動エラー: {ex.Message}\n\n詳細: {ex.StackTrace}", "エラー", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
            }
        }

        private async void InitializeWebViewAsync()
        {
            try
            {
                this.Title = "L-Proof";
                
                string appDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L-Proof");
                string userDataFolder = Path.Combine(appDataRoot, "WebViewCache");
                
                // 古い Cache フォルダがあれば削除
                string oldCache = Path.Combine(appDataRoot, "Cache");
                if (Directory.Exists(oldCache)) {
                    // Deletion errors are ignored so a locked folder does not stop startup.
                    try { Directory.Delete(oldCache, true); } catch { }
                }

                if (!Directory.Exists(userDataFolder)) Directory.CreateDirectory(userDataFolder);
                
                // One environment serves both the visible view and the capture view, so both run
                // on the same user data folder.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                txtStatus.Text = "WebView2 環境作成完了。コントロールを準備中...";
                
                await webView.EnsureCoreWebView2Async(env);
                await captureWebView.EnsureCoreWebView2Async(env);

                txtStatus.Text = "WebView2 コントロール準備完了。ブリッジを初期化中...";
                
                // The bridge is given the application folder here. The data host below uses
                // whatever folder the bridge reports afterwards.
                string sharedPath = AppDomain.CurrentDomain.BaseDirectory; 
                _bridge.Initialize(sharedPath, webView.CoreWebView2, captureWebView.CoreWebView2);
                
                // Registered before any navigation so the start page's scripts can reach the
                // bridge as soon as they run.
                webView.CoreWebView2.AddHostObjectToScript("bridge", _bridge);
                webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                string assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalAssets");
                if (Directory.Exists(assetsPath))
                {
                    // Host names are mapped only when the assets folder exists. Otherwise a short
                    // inline page reports the missing folder.
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("local.assets", assetsPath, CoreWebView2HostResourceAccessKind.DenyCors);
                    webView.CoreWebView2.SetVirtualHostNameToFolderMapping("local.data", _bridge.SharedFolderPath, CoreWebView2HostResourceAccessKind.DenyCors);
                    webView.Source = new Uri($"https://local.assets/index.html?t={DateTime.Now.Ticks}");
                }
                else
                {
                    webView.NavigateToString("<html><body><h1>LocalAssets Not Found</h1><p>Check the build output.</p></body></html>");
                }
                
                txtStatus.Text = "データベース接続中 (NAS)...";
                
                // Database setup runs on a thread-pool thread so the UI thread keeps pumping while
                // it connects. The returned task is discarded, so every outcome is handled inside
                // it.
                _ = System.Threading.Tasks.Task.Run(async () => {
                    try {
                        await _bridge.InitializeDatabaseAsync();
                        // Controls belong to the UI thread, so status changes and dialogs are
                        // posted back through the dispatcher.
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            txtStatus.Text = "L-Proof 起動準備完了";
                            
                            // 同期競合の警告
                            var conflicts = _bridge.GetConflictFiles();
                            // A null or empty list means there are no conflict files, and nothing
                            // is shown.
                            if (conflicts != null && conflicts.Count > 0)
                            {
                                string fileList = string.Join("\n", conflicts);
                                System.Windows.MessageBox.Show(
                                    $"Box同期による競合ファイルが見つかりました：\n\n{fileList}\n\nデータが最新でない可能性があります。システム管理者に確認してください。", 
                                    "同期競合の警告", 
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning);
                            }
                        }));
                    } catch (Exception ex) {
                        this.Dispatcher.BeginInvoke(new Action(() => {
                            txtStatus.Text = "データベースエラー";
                            System.Windows.MessageBox.Show($"DB初期化失敗: {ex.Message}");
                        }));
                    }
                });
                
                // Set right after the background task starts, so it normally shows until the
                // dispatcher posts the database result, which overwrites it.
                txtStatus.Text = "画面を読み込み中...";
            }
            catch (Exception ex)
            {
                // Errors from the environment, the controls or the bridge land here. The
                // background database step reports its own errors separately.
                txtStatus.Text = "初期化エラー";
                System.Windows.MessageBox.Show($"WebView2 初期化エラー: {ex.Message}", "エラー", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

    }
}
