/*
 * Gives a hosted web page one object through which it reads and changes users, cases, projects,
 * annotations, comments, stamps, notifications and settings. Nearly all data goes through
 * DatabaseHelper, and most results come back as JSON strings. Initialize must run first; the calls
 * that use EnsureInitialized then wait until InitializeDatabaseAsync or MarkAsInitialized sets the
 * ready flag. Project PDFs sit under projects/{id}_{name}/Rev{n} inside the shared folder, with
 * paths stored using forward slashes. Many actions also post to Teams or Backlog on background
 * tasks, count achievements, or show message boxes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using ProofreadingApp.Services;
using ProofreadingApp.Models;
using ProofreadingApp.Data;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;

namespace ProofreadingApp.Bridge
{
    /// <summary>
    /// ComVisible with an AutoDual class interface lets COM clients call the public methods and
    /// properties of this class directly. The exposed members take and return plain types, mostly
    /// ints, bools and strings.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ProofreadingBridge
    {
        /// <summary>
        /// Created in Initialize and null before it. UpdatePresence, GetActiveUsers and
        /// GetConflictFiles check for null; every other member assumes it is set.
        /// </summary>
        private DatabaseHelper _db;
        /// <summary>
        /// Root that every relative path in the database is combined with, both for project files
        /// and for temporary imports.
        /// </summary>
        private string _sharedFolderPath;
        /// <summary>
        /// Per-user location under local application data. It is read before OldSessionFilePath and
        /// is the only place SaveSession writes to.
        /// </summary>
        private string SessionFilePath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L-Proof", "session.json");
        /// <summary>
        /// Session file next to the executable. GetSession reads it only when the newer file is
        /// absent, and SaveSession and ClearSession delete it.
        /// </summary>
        private string OldSessionFilePath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.json");
        /// <summary>
        /// Set by MarkAsInitialized or by InitializeDatabaseAsync after the tables exist.
        /// EnsureInitialized polls it from whatever thread calls into the bridge.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Reported by GetLaunchInfo as "editor" or "dashboard".
        /// </summary>
        public bool IsEditorMode { get; set; } = false;
        public string SharedFolderPath => _sharedFolderPath;
        /// <summary>
        /// Set by Login and cleared by Logout. While it is null, most user-specific calls do
        /// nothing, return "[]" or null, or record 0 or "Unknown" as the author.
        /// </summary>
        private User _currentUser;
        
        public User CurrentUser
        {
            get { return _currentUser; }
            set { _currentUser = value; }
        }



        private PdfService _pdfService;
        private ImagingService _imagingService;
        private OfficeConverter _officeConverter;
        private BacklogService _backlogService;

        private TextSearchService _textSearchService;
        /// <summary>
        /// Main page view. OpenEditor uses it to run loadProjects on the dashboard after an editor
        /// window closes.
        /// </summary>
        private CoreWebView2 _mainWebView;
        /// <summary>
        /// Separate view used only by ImportFromWeb. It navigates to the URL and prints the loaded
        /// page to PDF without disturbing the main page.
        /// </summary>
        private CoreWebView2 _captureWebView;
        /// <summary>
        /// Raised after OpenEditor shows a new EditorWindow, so the host can track or position it.
        /// </summary>
        public event Action<System.Windows.Window> EditorWindowOpened;

        /// <summary>
        /// Only stores paths and views and builds the services. No database work happens here;
        /// tables are created later by InitializeDatabaseAsync, so calls that need the database
        /// must wait for the ready flag.
        /// </summary>
        public void Initialize(string sharedPath, CoreWebView2 webView = null, CoreWebView2 captureWebView = null)
        {
            _sharedFolderPath = sharedPath;
            
            // Core components only (fast)
            _db = new DatabaseHelper(sharedPath);
            _pdfService = new PdfService();
            _imagingService = new ImagingService();
            _officeConverter = new OfficeConverter();
            _backlogService = new BacklogService();
            // The search service receives the application folder rather than the shared folder.
            _textSearchService = new TextSearchService(AppDomain.CurrentDomain.BaseDirectory);
            _mainWebView = webView;
            _captureWebView = captureWebView;
        }

        public void MarkAsInitialized()
        {
            _isInitialized = true;
        }

        /// <summary>
        /// Returns 0 instead of waiting while the database is not ready, so the page can poll this
        /// without blocking for up to ten seconds.
        /// </summary>
        public long GetSystemVersion()
        {
            if (!_isInitialized) return 0;
            return _db.GetSystemVersion();
        }

        public async Task InitializeDatabaseAsync()
        {
            // Table creation runs on a thread-pool thread, which keeps the UI thread responsive.
            // If _db.Initialize throws, the flag below is never set and later EnsureInitialized
            // calls time out.
            await Task.Run(() => {
                _db.Initialize(); // Creates DB and tables
            });
            
            _isInitialized = true;
            Log("Database initialization completed in background.");
        }

        /// <summary>
        /// Blocks the calling thread, checking the flag every 100 ms for at most 100 rounds, which
        /// is about 10 seconds. After that it throws. It returns at once when the flag is already
        /// set.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                // Wait up to 10 seconds for background init
                int count = 0;
                while (!_isInitialized && count < 100)
                {
                    System.Threading.Thread.Sleep(100);
                    count++;
                }
                if (!_isInitialized) throw new Exception("システムの初期化(DB)がタイムアウトしました。");
            }
        }

        public string GetUsers() 
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(_db.GetUsers());
        }

        public string GetAchievements() 
        {
            EnsureInitialized();
            // With nobody logged in an empty JSON array is returned and the database is not
            // queried.
            if (_currentUser == null) return "[]";
            var achievements = _db.GetAchievements(_currentUser.Id);
            return JsonConvert.SerializeObject(achievements);
        }

        public string GetAllUsersAchievements()
        {
            EnsureInitialized();
            var data = _db.GetAllUsersAchievements();
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Replaces the current user on every attempt. A failed login leaves _currentUser null,
        /// which also logs out whoever was signed in before.
        /// </summary>
        public bool Login(string loginId, string password)
        {
            EnsureInitialized();
            _currentUser = _db.Login(loginId, password);
            return _currentUser != null;
        }

        /// <summary>
        /// Only the in-memory user is cleared; the saved session file stays until ClearSession is
        /// called.
        /// </summary>
        public void Logout()
        {
            _currentUser = null;
            Log("User logged out.");
        }

        /// <summary>
        /// Does nothing when nobody is logged in or before Initialize, so the page can call it
        /// freely on a timer.
        /// </summary>
        public void UpdatePresence(int projectId)
        {
            if (_currentUser == null || _db == null) 
            {
                return;
            }
            _db.UpdatePresence(_currentUser.Id, projectId);
        }

        /// <summary>
        /// Returns "[]" before Initialize, without waiting for the ready flag.
        /// </summary>
        public string GetActiveUsers(int projectId)
        {
            if (_db == null) return "[]";
            var users = _db.GetActiveUsers(projectId);
            // Exclude self
            if (_currentUser != null) {
                // Filters by display name, not by id, so other active users who share the current
                // user's name are also left out.
                users = users.Where(u => u != _currentUser.Name).ToList();
            }
            return JsonConvert.SerializeObject(users);
        }

        /// <summary>
        /// The user, case and status updates below go straight to the database without
        /// EnsureInitialized. They assume initialization has already finished.
        /// </summary>
        public void AddUser(string loginId, string name, string role, string password, string email) 
        {
            _db.AddUser(loginId, name, role, password, email);
        }

        public void UpdateUser(int id, string name, string role, string email, string backlogUserId)
        {
            _db.UpdateUser(id, name, role, email, backlogUserId);
        }

        public void UpdateUserPassword(int id, string newPassword)
        {
            _db.UpdateUserPassword(id, newPassword);
        }

        public void DeleteUser(int id)
        {
            _db.DeleteUser(id);
        }

        public string GetCases()
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(_db.GetCases());
        }

        public string GetCase(int id)
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(_db.GetCase(id));
        }

        /// <summary>
        /// The Backlog issue key given here is stored with the case; no Backlog call is made.
        /// </summary>
        public int CreateCase(string name, string client, string deadline, string remarks, string backlogKey)
        {
            EnsureInitialized();
            return _db.CreateCase(name, client, deadline, remarks, backlogKey);
        }

        public void UpdateCase(int id, string name, string client, string deadline, string remarks, string status)
        {
            _db.UpdateCase(id, name, client, deadline, remarks, status);
        }

        public void UpdateCaseStatus(int id, string status)
        {
            _db.UpdateCaseStatus(id, status);
        }

        public void DeleteCase(int id) 
        {
            EnsureInitialized();
            _db.DeleteCase(id);
        }

        public string GetProjects() 
        {
            EnsureInitialized();
            var projects = _db.GetProjects();
            return JsonConvert.SerializeObject(projects);
        }

        public string GetProjectsByCaseId(int caseId)
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(_db.GetProjectsByCaseId(caseId));
        }

        /// <summary>
        /// tempFileName is either a bare temporary name or "temp|original" as returned by
        /// PickAndImportFile. For "a1.pdf|report.docx", actualTemp is "a1.pdf" and originalName
        /// becomes "report.docx.pdf", because a missing .pdf ending is appended. A bare name keeps
        /// "proof.pdf".
        /// </summary>
        public string CreateProject(string name, string tempFileName, string clientName, string deadline, string remarks, int? caseId = null)
        {
            string actualTemp = tempFileName;
            string originalName = "proof.pdf";
            if (tempFileName.Contains("|"))
            {
                var parts = tempFileName.Split('|');
                actualTemp = parts[0];
                originalName = SanitizeFileName(parts[1]);
                if (!originalName.ToLower().EndsWith(".pdf")) originalName += ".pdf";
            }

            // The row is created first, still pointing at the temporary file, and result.Value
            // holds the new project id. A failure in the file steps below leaves this row in
            // place.
            var result = _db.CreateProject(name, actualTemp, clientName, deadline, remarks, _currentUser?.Id, caseId);
            int projectId = result.Value;

            try 
            {
                string folderSafeName = SanitizeFileName(name);
                // For id 7 and name "A/B", SanitizeFileName turns '/' into '_', so the first
                // revision lives in projects/7_A_B/Rev1.
                string projectSubDir = Path.Combine("projects", $"{projectId}_{folderSafeName}");
                // Store folder name based on projectId relative to _sharedFolderPath
                string targetSubDir = Path.Combine(projectSubDir, "Rev1");
                string fullProjectDir = Path.Combine(_sharedFolderPath, targetSubDir);
                
                if (!Directory.Exists(fullProjectDir)) Directory.CreateDirectory(fullProjectDir);

                string sourcePath = Path.Combine(_sharedFolderPath, actualTemp);
                string destPath = Path.Combine(fullProjectDir, originalName);

                // If the temporary file no longer exists, nothing is moved, the stored path stays
                // the temporary name, and neither Backlog nor Teams is contacted.
                if (File.Exists(sourcePath))
                {
                    File.Move(sourcePath, destPath);
                    // Stored with forward slashes. Readers convert them back to backslashes before
                    // touching the file.
                    string dbPath = Path.Combine(targetSubDir, originalName).Replace("\\", "/");
                    _db.UpdateProjectPath(projectId, dbPath);
                    _db.UpdateProjectPageCount(projectId, _pdfService.GetPageCount(destPath));
                    Log($"Project {projectId} folders were initialized at {targetSubDir} with file {originalName}");

                    // Auto-create Backlog Issue if enabled
                    if (_db.GetSetting("BacklogEnableAutoIssue") == "1")
                    {
                        string backlogSpace = _db.GetSetting("BacklogSpaceUrl");
                        string backlogKey = _db.GetSetting("BacklogApiKey");
                        string backlogPid = _db.GetSetting("BacklogProjectId");
                        
                            if (!string.IsNullOrEmpty(backlogSpace) && !string.IsNullOrEmpty(backlogKey) && !string.IsNullOrEmpty(backlogPid))
                            {
                                Task.Run(async () => {
                                    try {
                                        string issueType = _db.GetSetting("BacklogDefaultIssueTypeId");
                                        string priority = _db.GetSetting("BacklogDefaultPriorityId");
                                        string desc = "L-Proof プロジェクト: " + name + "\n依頼元: " + clientName + "\n締切: " + deadline + "\n備考: " + remarks;
                                        
                                        string issueKey = await _backlogService.CreateIssueAsync(backlogSpace, backlogKey, backlogPid, name, desc, issueType, priority, deadline);
                                        if (!string.IsNullOrEmpty(issueKey)) {
                                            _db.UpdateProjectBacklogIssueKey(projectId, issueKey);
                                            Log("Backlog issue created: " + issueKey);
                                        }
                                    } catch(Exception ex) { Log("Backlog Auto-Create Error: " + ex.Message); }
                                });
                            }
                    }

                    // Microsoft Teams: Notify about new proofreading request
                    string webhookUrl = _db.GetSetting("TeamsWebhookUrl");
                    // The Teams message goes out on a background task that is not awaited, so
                    // CreateProject returns without waiting for the webhook.
                    if (!string.IsNullOrEmpty(webhookUrl))
                    {
                        Task.Run(async () => {
                            await TeamsNotifier.SendNotificationAsync(
                                webhookUrl,
                                "新しい校正依頼: " + name,
                                "新しい校正プロジェクトが作成されました。",
                                _currentUser?.Name ?? "不明",
                                clientName,
                                deadline,
                                remarks
                            );
                        });
                    }
                }
            }
            catch(Exception ex) { 
                // Log failure but keep the project in DB
                Log("Critical Move Failure: " + ex.Message); 
                // The message box is shown on the calling thread. The project row and its id are
                // still returned below.
                System.Windows.MessageBox.Show("フォルダ内への整理に失敗しましたが、基本データは保持されています: " + ex.Message);
            }

            // Returns the whole result from the database call, not just the id, so the page also
            // receives anything else the result carries.
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Creates a row with empty file, client, deadline and remarks. No folder is made until a
        /// file is attached through UpdateProjectPath.
        /// </summary>
        public string CreateEmptyProject(string name, int? caseId = null)
        {
            var result = _db.CreateProject(name, "", "", "", "", _currentUser?.Id, caseId);
            return JsonConvert.SerializeObject(result);
        }

        public void UpdateProjectReviewStatus(int projectId, string status)
        {
            _db.UpdateProjectReviewStatus(projectId, status);
        }


        public string GetCurrentUser()
        {
            EnsureInitialized();
            return JsonConvert.SerializeObject(_currentUser);
        }

        /// <summary>
        /// The database row is deleted even when removing the folder fails, because file errors are
        /// only logged.
        /// </summary>
        public void DeleteProject(int projectId)
        {
            try
            {
                var project = _db.GetProject(projectId);
                if (project != null && !string.IsNullOrEmpty(project.FilePath))
                {
                    // projects/4_test/Rev1/file.pdf のようなパスから projects/4_test を特定する
                    string relativePath = project.FilePath.Replace("/", "\\");
                    string fullFilePath = Path.Combine(_sharedFolderPath, relativePath); 
                    string fullRevDir = Path.GetDirectoryName(fullFilePath); // Rev1
                    // For projects/4_test/Rev1/file.pdf this gives projects/4_test. For a web
                    // capture stored at projects/4_test/site.pdf, fullRevDir is already
                    // projects/4_test and fullPrjDir is projects itself.
                    string fullPrjDir = Path.GetDirectoryName(fullRevDir); // projects/4_test

                    if (Directory.Exists(fullPrjDir))
                    {
                        // 親ディレクトリが「projects」であることを確認して削除（誤爆防止）
                        string projectsRoot = Path.GetDirectoryName(fullPrjDir);
                        string rootName = Path.GetFileName(projectsRoot);
                        // Deletes the whole project folder only when its parent is named
                        // "projects". In the web-capture case above the parent check fails, and
                        // the else branch deletes fullRevDir, which is then the project folder.
                        if (rootName.Equals("projects", StringComparison.OrdinalIgnoreCase))
                        {
                            Directory.Delete(fullPrjDir, true);
                            Log("Physical project directory deleted: " + fullPrjDir);
                        }
                        else if (Directory.Exists(fullRevDir))
                        {
                            Directory.Delete(fullRevDir, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Physical Delete Error: " + ex.Message);
            }

            _db.DeleteProject(projectId);
        }

        public string GetPageImage(int projectId, int pageNumber, int revision)
        {
            // 96 dpi gives the on-screen size; the export code scales coordinates recorded at this
            // resolution by 0.75 to get PDF points.
            return GetPageImageWithDpi(projectId, pageNumber, revision, 96);
        }

        public string GetPageThumbnail(int projectId, int pageNumber, int revision)
        {
            // Same rendering at 32 dpi, a third of the normal size, for page thumbnails.
            return GetPageImageWithDpi(projectId, pageNumber, revision, 32);
        }

        /// <summary>
        /// pageNumber is 1-based and is passed on as a 0-based index. Any failure, including a
        /// missing record or missing file, returns "", which the page treats as having no image.
        /// </summary>
        public string GetPageImageWithDpi(int projectId, int pageNumber, int revision, int dpi)
        {
            try
            {
                string relativePath = _db.GetProjectFilePath(projectId, revision);
                if (string.IsNullOrEmpty(relativePath)) return ""; // Return empty, UI will handle icon
                
                string fullPath = Path.Combine(_sharedFolderPath, relativePath.Replace("/", "\\"));
                if (!File.Exists(fullPath)) return "";


                byte[] pngBytes = _pdfService.RenderPageToImage(fullPath, pageNumber - 1, dpi);
                return System.Convert.ToBase64String(pngBytes);
            }
            catch (Exception ex)
            {
                Log("GetPageImage Error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Renders the same page of two revisions at the same dpi and returns the difference image
        /// from ImagingService as base64 PNG. If either path is missing or either page fails to
        /// render, the result is "".
        /// </summary>
        public string GetComparisonImage(int projectId, int pageNumber, int revA, int revB, int dpi)
        {
            try 
            {
                string relPathA = _db.GetProjectFilePath(projectId, revA);
                string relPathB = _db.GetProjectFilePath(projectId, revB);
                
                if (string.IsNullOrEmpty(relPathA) || string.IsNullOrEmpty(relPathB)) return "";
                
                string fullPathA = Path.Combine(_sharedFolderPath, relPathA.Replace("/", "\\"));
                string fullPathB = Path.Combine(_sharedFolderPath, relPathB.Replace("/", "\\"));
                
                // Both bitmaps and the difference image are disposed by the using blocks,
                // including on the early returns inside them.
                using (Bitmap bitmapA = _pdfService.RenderPageToBitmap(fullPathA, pageNumber - 1, dpi))
                using (Bitmap bitmapB = _pdfService.RenderPageToBitmap(fullPathB, pageNumber - 1, dpi))
                {
                    if (bitmapA == null || bitmapB == null) return "";
                    
                    using (Bitmap diffImage = _imagingService.GenerateDifferenceImage(bitmapA, bitmapB))
                    {
                        if (diffImage == null) return "";
                        using (MemoryStream ms = new MemoryStream())
                        {
                            diffImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("GetComparisonImage Error: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// A missing path or any exception from the PDF service yields 0 pages.
        /// </summary>
        public int GetPageCount(int projectId, int revision)
        {
            try
            {
                string relativePath = _db.GetProjectFilePath(projectId, revision);
                if (string.IsNullOrEmpty(relativePath)) return 0;
                
                string fullPath = Path.Combine(_sharedFolderPath, relativePath.Replace("/", "\\"));
                return _pdfService.GetPageCount(fullPath);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Result.Value starts true and turns false only if an exception reaches the outer catch. A
        /// failed load or print is reported to the user by message box, and NIGHT_OWL progress is
        /// still counted.
        /// </summary>
        public async Task<string> ImportFromWeb(int projectId, string url)
        {
            var result = new AchievementResult<bool> { Value = true, NewAchievements = new List<AchievementMaster>() };
            try
            {
                if (_mainWebView == null)
                {
                    System.Windows.MessageBox.Show("Web 取り込み機能が初期化されていません。");
                    return JsonConvert.SerializeObject(result);
                }

                Log($"Importing from Web: {url} for Project {projectId}");

                // Turns the one-off NavigationCompleted event into something the method can await.
                // The handler sets it exactly once on every branch.
                var tcs = new TaskCompletionSource<bool>();
                
                // The WebView2 work has to run on the UI thread. Dispatcher.Invoke returns the
                // async lambda's Task, and awaiting it only waits until the handler is subscribed;
                // the capture itself is awaited through tcs further down.
                await System.Windows.Application.Current.Dispatcher.Invoke(async () => 
                {
                    var project = _db.GetProject(projectId);
                    // The folder name comes from the project name, falling back to "web" when the
                    // project is not found.
                    string sanitizedProjName = SanitizeFileName(project?.Name ?? "web");
                    string projectSubDir = Path.Combine("projects", $"{projectId}_{sanitizedProjName}");
                    string fullProjectDir = Path.Combine(_sharedFolderPath, projectSubDir);
                    
                    if (!Directory.Exists(fullProjectDir)) Directory.CreateDirectory(fullProjectDir);

                    // Without the capture view the wait is released with false, so the await below
                    // does not hang.
                    if (_captureWebView == null)
                    {
                        System.Windows.MessageBox.Show("背景取り込み用 WebView2 が準備できていません。");
                        tcs.SetResult(false);
                        return;
                    }

                    _captureWebView.Navigate(url);

                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
                    handler = async (s, e) => 
                    {
                        // The handler removes itself first, so a later navigation of the same view
                        // cannot run it again or complete tcs a second time.
                        _captureWebView.NavigationCompleted -= handler;
                        if (e.IsSuccess)
                        {
                            try 
                            {
                                string siteTitle = _captureWebView.DocumentTitle;
                                // The PDF is named after the page title; when sanitizing leaves
                                // nothing, it is named capture.pdf.
                                string sanitizedTitle = SanitizeFileName(siteTitle);
                                if (string.IsNullOrEmpty(sanitizedTitle)) sanitizedTitle = "capture";
                                
                                string destFileName = sanitizedTitle + ".pdf";
                                string destPath = Path.Combine(fullProjectDir, destFileName);

                                // Backgrounds are printed so the PDF looks closer to the page as
                                // displayed.
                                var printSettings = _captureWebView.Environment.CreatePrintSettings();
                                printSettings.ShouldPrintBackgrounds = true;
                                
                                bool success = await _captureWebView.PrintToPdfAsync(destPath, printSettings);

                                if (success)
                                {
                                    // Web captures are stored directly in the project folder, not
                                    // in a Rev folder. This affects how DeleteProject and
                                    // OpenProjectFolder find the project folder.
                                    string relativePath = Path.Combine(projectSubDir, destFileName).Replace("\\", "/");
                                    _db.UpdateProjectPath(projectId, relativePath);
                                    _db.UpdateProjectPageCount(projectId, _pdfService.GetPageCount(destPath));
                                    
                                    // Achievement: Web specialist
                                    if (_currentUser != null) {
                                        // Any achievements returned here are dropped; only the
                                        // NIGHT_OWL result below is passed back to the page.
                                        _db.UpdateAchievementProgress(_currentUser.Id, "WEB_SPECIALIST", 1);
                                    }

                                    Log("Successfully saved Web PDF to: " + relativePath);
                                    System.Windows.MessageBox.Show("Web サイトの取り込みが完了しました。");
                                    tcs.SetResult(true);
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show("PDF の生成に失敗しました。");
                                    tcs.SetResult(false);
                                }
                            }
                            catch(Exception ex) 
                            {
                                Log("Capture Inner Error: " + ex.Message);
                                tcs.SetResult(false);
                            }
                        }
                        else 
                        {
                            System.Windows.MessageBox.Show("Web サイトの読み込みに失敗しました。");
                            tcs.SetResult(false);
                        }
                    };
                    _captureWebView.NavigationCompleted += handler;
                });

                await tcs.Task;

                // Achievement: Night Owl
                if (_currentUser != null && IsNightTime()) {
                    result.NewAchievements.AddRange(_db.UpdateAchievementProgress(_currentUser.Id, "NIGHT_OWL", 1));
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Web Import Error: " + ex.Message);
                result.Value = false;
            }
            return JsonConvert.SerializeObject(result);
        }


        /// <summary>
        /// The new annotation goes on the project's current revision, or revision 1 if the project
        /// is not found, and starts with review status "未確認". The project's review status is then
        /// recalculated, because a new unconfirmed annotation can move a finished project back to
        /// "レビュー中".
        /// </summary>
        public int SaveAnnotation(int projectId, int page, double x, double y, double w, double h, string comment)
        {
            var project = _db.GetProject(projectId);
            int revision = project?.CurrentRevision ?? 1;
            int id = _db.CreateAnnotation(projectId, page, x, y, w, h, "未確認", revision);
            RecalculateProjectStatus(projectId);
            return id;
        }

        public void UpdateAnnotation(int id, double x, double y, double w, double h)
        {
            _db.UpdateAnnotation(id, x, y, w, h);
        }

        /// <summary>
        /// Returns null and saves nothing when nobody is logged in. Otherwise, mentions are turned
        /// into notifications first, then the comment is saved, then it is optionally copied to
        /// Backlog. Failures in mention handling are logged and do not stop the save.
        /// </summary>
        public string AddComment(int annotationId, string content, string category = "回答用", string imagePath = null) 
        {
            if (_currentUser != null)
            {
                // Teams / Backlog Integration: Notify mentioned members
                string backlogSpace = _db.GetSetting("BacklogSpaceUrl");
                string backlogApiKey = _db.GetSetting("BacklogApiKey");
                // The Backlog issue key comes from the project that owns the annotation, and both
                // mention handling and comment sync use it.
                var projectForIssue = _db.GetProject(_db.GetProjectIdFromAnnotation(annotationId));
                string issueKey = projectForIssue?.BacklogIssueKey;

                if (content.Contains("@"))
                {
                    try {
                        var annoObj = _db.GetAnnotation(annotationId);
                        if (annoObj != null)
                        {
                            var notifiedUids = new HashSet<int>();
                            var mentionedUsersList = new List<string>();
                            // Structured mentions look like "@[uid:12:Editor]": group 1 is the
                            // user id and group 2 the display name. Each id is notified at most
                            // once, and the author is never notified.
                            System.Text.RegularExpressions.MatchCollection uidMatches = System.Text.RegularExpressions.Regex.Matches(content, @"@\[uid:(\d+):([^\]]+)\]");
                            foreach (System.Text.RegularExpressions.Match match in uidMatches)
                            {
                                if (int.TryParse(match.Groups[1].Value, out int uid))
                                {
                                    string uName = match.Groups[2].Value;
                                    if (uid == _currentUser.Id) continue; // Do not notify self
                                    if (notifiedUids.Contains(uid)) continue; // Already notified
                                    
                                    // Tokens are shown as plain "@name" in the notification. For
                                    // "@[uid:12:Editor] fix" the preview is "@Editor fix";
                                    // anything longer than 30 characters is cut to 30 followed by
                                    // "...".
                                    string cleanContent = System.Text.RegularExpressions.Regex.Replace(content, @"@\[uid:\d+:([^\]]+)\]", "@$1");
                                    string cleanPreview = (cleanContent.Length > 30) ? cleanContent.Substring(0, 30) + "..." : cleanContent;
                                    string title = _currentUser.Name + "さんがあなたをメンションしました: " + cleanPreview;
                                    
                                    _db.CreateNotification(uid, _currentUser.Id, annoObj.ProjectId, annotationId, title, "mention");
                                    notifiedUids.Add(uid);
                                    mentionedUsersList.Add(uName);
                                }
                            }

                            // Legacy name matching fallback: match names preceded by '@' (descending user name length to match exactly)
                            string text = System.Text.RegularExpressions.Regex.Replace(content, @"@\[uid:\d+:([^\]]+)\]", "__NOTIFIED__");
                            // Longest names are tried first, and each match is blanked out
                            // afterwards. With users "AB" and "ABC" and the text "@ABC", only ABC
                            // is notified, because "@ABC" is replaced before "@AB" is checked.
                            List<User> users = _db.GetUsers().OrderByDescending(u => u.Name.Length).ToList();
                            foreach (User u in users)
                            {
                                if (u.Id == _currentUser.Id) continue;
                                if (notifiedUids.Contains(u.Id)) continue;

                                string searchPhrase = "@" + u.Name;
                                if (text.Contains(searchPhrase))
                                {
                                    // This preview is cut from the raw content, so it may still
                                    // show "@[uid:...]" tokens, unlike the preview above.
                                    string preview = (content.Length > 30) ? content.Substring(0, 30) + "..." : content;
                                    string title = _currentUser.Name + "さんがあなたをメンションしました: " + preview;
                                    _db.CreateNotification(u.Id, _currentUser.Id, annoObj.ProjectId, annotationId, title, "mention");
                                    notifiedUids.Add(u.Id);
                                    mentionedUsersList.Add(u.Name);
                                    // Replace matched name to prevent cascading substring false matches
                                    text = text.Replace(searchPhrase, "__MENTIONED__");
                                }
                            }
                            
                            string requestWebhookUrl = GetTeamsRequestWebhookUrl();
                            // One Teams message lists everyone notified by either method, and it
                            // is sent only when the request webhook URL is set.
                            if (notifiedUids.Count > 0 && !string.IsNullOrEmpty(requestWebhookUrl))
                            {
                                string mentionedUsersStr = string.Join(", ", mentionedUsersList);
                                Task.Run(async () => {
                                    try {
                                        await TeamsNotifier.SendProofreadingRequestAsync(
                                            requestWebhookUrl,
                                            projectForIssue?.Name ?? "不明",
                                            annoObj.PageNumber,
                                            content,
                                            mentionedUsersStr,
                                            _currentUser.Name
                                        );
                                    } catch (Exception ex) {
                                        Log("Teams Mention Notify Error: " + ex.Message);
                                    }
                                });
                            }

                            // Single mention -> assign Backlog Issue directly
                            if (notifiedUids.Count == 1 && !string.IsNullOrEmpty(issueKey))
                            {
                                int targetUid = notifiedUids.First();
                                var targetUser = _db.GetUsers().FirstOrDefault(uObj => uObj.Id == targetUid);
                                if (targetUser != null && !string.IsNullOrEmpty(targetUser.BacklogUserId))
                                {
                                    Task.Run(async () => {
                                        try {
                                            await _backlogService.UpdateIssueAsync(backlogSpace, backlogApiKey, issueKey, null, null, targetUser.BacklogUserId, null);
                                            Log($"Backlog assignee updated to user {targetUser.BacklogUserId} for issue {issueKey}");
                                        } catch (Exception ex) {
                                            Log("Backlog Assignee Update Error: " + ex.Message);
                                        }
                                    });
                                }
                            }
                        }
                    } catch (Exception ex) {
                        Log("Mention Parsing Error: " + ex.Message);
                    }
                }

                // The comment is stored after the notifications, so they refer to a comment that
                // is only saved at this point.
                var result = _db.AddComment(annotationId, _currentUser.Id, content, category, imagePath);

                // Sync to Backlog if enabled and issue key and space exist
                if (_db.GetSetting("BacklogEnableCommentSync") == "1" && !string.IsNullOrEmpty(issueKey) && !string.IsNullOrEmpty(backlogSpace))
                {
                    Task.Run(async () => {
                        try {
                            string commentHeader = $"[L-Proof] {_currentUser.Name}さんのコメント:\n";
                            await _backlogService.AddCommentAsync(backlogSpace, backlogApiKey, issueKey, commentHeader + content);
                        } catch (Exception ex) { Log("Backlog Comment Sync Error: " + ex.Message); }
                    });
                }

                return JsonConvert.SerializeObject(result);
            }
            return null;
        }

        /// <summary>
        /// A revision of -1 means the project's current revision, or 1 if the project is not found.
        /// </summary>
        public string GetAnnotations(int projectId, int page, int revision = -1)
        {
            var project = _db.GetProject(projectId);
            int rev = revision == -1 ? (project?.CurrentRevision ?? 1) : revision;
            return _db.GetAnnotationsJson(projectId, page, rev);
        }

        public string GetAllAnnotations(int projectId, int revision = -1)
        {
            var project = _db.GetProject(projectId);
            int rev = revision == -1 ? (project?.CurrentRevision ?? 1) : revision;
            return _db.GetAllProjectAnnotationsJson(projectId, rev);
        }


        public string GetComments(int annotationId) 
        {
            return _db.GetCommentsJson(annotationId);
        }

        /// <summary>
        /// Produces only a heading with the project id and today's date. The full report comes from
        /// ExportToMarkdown or GetMarkdownReport.
        /// </summary>
        public string ExportMarkdown(int projectId) 
        {
            return $"# 校正指示書 (プロジェクトID: {projectId})\n生成日: {DateTime.Now:yyyy/MM/dd}";
        }


        /// <summary>
        /// Runs the dialog on the UI thread and blocks the caller until it closes. Whatever the
        /// input format, it writes "{guid}.pdf" into the shared folder and returns
        /// "{guid}.pdf|{original file name}". It returns null on cancel or conversion failure.
        /// </summary>
        public string PickAndImportFile()
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var dialog = new Microsoft.Win32.OpenFileDialog();
                var status = _officeConverter.GetInstallationStatus();
                // Office formats are offered only when the converter reports an installation;
                // otherwise only PDF and images can be picked.
                if (status != OfficeConverter.InstallationStatus.None) {
                    dialog.Filter = "校正対象ファイル|*.pdf;*.jpg;*.jpeg;*.png;*.doc;*.docx;*.docm;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.pptm";
                } else {
                    dialog.Filter = "校正対象ファイル|*.pdf;*.jpg;*.jpeg;*.png";
                }

                if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
                {
                    string actualName = Path.GetFileName(dialog.FileName);
                    string ext = Path.GetExtension(dialog.FileName).ToLower();
                    string guid = Guid.NewGuid().ToString();
                    string tempFileName = guid + ".pdf";
                    string destPath = Path.Combine(_sharedFolderPath, tempFileName);

                    if (ext == ".pdf")
                    {
                        File.Copy(dialog.FileName, destPath);
                    }
                    else if (ext.Contains("doc") || ext.Contains("xls") || ext.Contains("ppt"))
                    {
                        try {
                            _officeConverter.ConvertToPdf(dialog.FileName, destPath);
                        } catch (Exception ex) {
                            Log("Office Conversion Error: " + ex.Message);
                            System.Windows.MessageBox.Show("ファイルの変換に失敗しました: " + ex.Message);
                            return null;
                        }
                    }
                    else 
                    {
                        // An image becomes a one-page PDF whose page size equals the image size in
                        // points, with the image drawn at the origin.
                        using (PdfSharp.Pdf.PdfDocument doc = new PdfSharp.Pdf.PdfDocument())
                        {
                            var page = doc.AddPage();
                            using (var img = PdfSharp.Drawing.XImage.FromFile(dialog.FileName))
                            {
                                page.Width = img.PointWidth;
                                page.Height = img.PointHeight;
                                using (var xGraph = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                                {
                                    xGraph.DrawImage(img, 0, 0);
                                }
                            }
                            doc.Save(destPath);
                        }
                    }
                    return tempFileName + "|" + actualName;
                }
                return null;
            });
        }

        /// <summary>
        /// Attaches a new file as the next revision. With CurrentRevision 2, the file goes to Rev3
        /// and the project then points at it. Nothing happens if the project is missing, the dialog
        /// is cancelled or the temporary file is gone.
        /// </summary>
        public void AddProjectRevision(int projectId)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project == null) return;

                string picked = PickAndImportFile();
                if (string.IsNullOrEmpty(picked)) return;

                var parts = picked.Split('|');
                string tempName = parts[0];
                string originalName = parts.Length > 1 ? parts[1] : tempName;
                if (!originalName.ToLower().EndsWith(".pdf")) originalName += ".pdf";

                int newRev = project.CurrentRevision + 1;
                string folderSafeName = SanitizeFileName(project.Name);
                string projectSubDir = Path.Combine("projects", $"{projectId}_{folderSafeName}");
                string revSubDir = Path.Combine(projectSubDir, $"Rev{newRev}");
                string fullRevDir = Path.Combine(_sharedFolderPath, revSubDir);

                if (!Directory.Exists(fullRevDir)) Directory.CreateDirectory(fullRevDir);

                string sourcePath = Path.Combine(_sharedFolderPath, tempName);
                string destPath = Path.Combine(fullRevDir, originalName);

                if (File.Exists(sourcePath))
                {
                    File.Move(sourcePath, destPath);
                    string dbPath = Path.Combine(revSubDir, originalName).Replace("\\", "/");

                    // Export the report of the current revision before moving on
                    ExportProjectDetails(projectId);

                    _db.UpdateProjectRevision(projectId, newRev, dbPath);
                    _db.UpdateProjectPageCount(projectId, _pdfService.GetPageCount(destPath));
                    Log($"Project {projectId} incremented to Rev{newRev}. New file: {dbPath}");
                    System.Windows.MessageBox.Show($"現行版の報告書を出力し、版数を Rev{newRev} に繰り上げました。");
                }
            } catch (Exception ex) {
                Log("AddRevision Error: " + ex.Message);
                System.Windows.MessageBox.Show("版数の繰り上げに失敗しました。");
            }
        }

        /// <summary>
        /// Shows the save dialog on the UI thread and returns the chosen path, or null when the
        /// user cancels.
        /// </summary>
        public string PickSavePdfPath(string defaultName)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() => {
                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.Filter = "PDFファイル|*.pdf";
                dialog.FileName = defaultName;

                if (dialog.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
                {
                    return dialog.FileName;
                }
                return null;
            });
        }

        /// <summary>
        /// Throws when the project or its file path is missing. All annotations are written with no
        /// category filter.
        /// </summary>
        public void ExportPdfWithAnnotations(int projectId, string outputPath)
        {
            var project = _db.GetProject(projectId);
            if (project == null || string.IsNullOrEmpty(project.FilePath))
            {
                throw new Exception("プロジェクトまたは対象ファイルが見つかりません。");
            }

            var annotations = _db.GetAllProjectAnnotations(projectId);
            string sourcePathFull = Path.Combine(_sharedFolderPath, project.FilePath);
            ExportPdfWithAnnotationsInternal(sourcePathFull, outputPath, annotations, project);
        }

        /// <summary>
        /// Opens the source PDF for modification and adds one square annotation per database
        /// annotation, plus a review-state reply when a state applies, then saves to outputPath.
        /// The source file itself is left unchanged. Any failure is rethrown as one exception whose
        /// message carries the inner message.
        /// </summary>
        private void ExportPdfWithAnnotationsInternal(string sourcePathFull, string outputPath, List<Annotation> annotations, Project project, string categoryFilter = null)
        {
            try
            {
                if (!File.Exists(sourcePathFull)) throw new Exception("ソースPDFファイルが見つかりません: " + sourcePathFull);

                using (PdfDocument doc = PdfReader.Open(sourcePathFull, PdfDocumentOpenMode.Modify))
                {
                    foreach (var anno in annotations)
                    {
                        // Annotations whose page number is past the end of the document are
                        // skipped rather than failing the export.
                        if (anno.PageNumber > doc.PageCount) continue;

                        PdfPage page = doc.Pages[anno.PageNumber - 1];

                        // Screen coordinates (96 dpi) to PDF points (72 dpi)
                        double scale = 0.75;
                        double x = anno.X * scale;
                        double y = anno.Y * scale;
                        double w = anno.Width * scale;
                        double h = anno.Height * scale;
                        // PDF y grows upward from the bottom, so the box is flipped. On an
                        // 842-point page, Y 100 and Height 40 pixels become y 75 and h 30, giving
                        // pdfY 842 - 75 - 30 = 737.
                        double pdfY = page.Height.Point - y - h;
                        var rect = new PdfRectangle(new XRect(x, pdfY, w, h));

                        // Built from the text annotation class, but the subtype is overwritten to
                        // /Square so viewers draw a box.
                        var square = new PdfSharp.Pdf.Annotations.PdfTextAnnotation(doc);
                        square.Elements.SetName("/Subtype", "/Square");
                        square.Elements.SetRectangle("/Rect", rect);
                        string author = _currentUser?.Name ?? "管理者";
                        square.Elements.SetString("/T", author);

                        string commentsJson = _db.GetCommentsJson(anno.Id);
                        var comments = JsonConvert.DeserializeObject<List<dynamic>>(commentsJson);
                        var filtered = new List<dynamic>();
                        if (comments != null)
                        {
                            foreach (var c in comments)
                            {
                                string cat = c.category != null ? c.category.ToString() : "回答用";
                                // With the "回答用" filter, only comments in that category stay, and
                                // a missing category counts as "回答用". With no filter, every
                                // comment is kept.
                                if (categoryFilter == "回答用" && cat != "回答用") continue;
                                filtered.Add(c);
                            }
                        }

                        // Under the "回答用" filter, annotations with no matching comments are left
                        // out of the PDF entirely.
                        if (categoryFilter == "回答用" && filtered.Count == 0) continue;

                        // A project approved as a whole overrides each annotation's own approval;
                        // otherwise the annotation's value is used, or "未承認" when it has none.
                        string approval = project?.ApprovalStatus == "承認済み" ? "承認済み" : (anno.ApprovalStatus ?? "未承認");
                        string header = "【確認状況: " + anno.ReviewStatus + " / 承認状況: " + approval + "】";
                        string body = string.Join("\r\n", filtered.Select(c => "[" + (string)c.userName + "] " + (string)c.content));
                        string contents = header + (body.Length > 0 ? "\r\n" + body : "");
                        square.Elements.SetString("/Contents", contents);

                        // /C sets a red border, /IC an orange fill from (1, 0.5, 0), and /CA 0.5
                        // draws the box half transparent.
                        square.Elements.SetObject("/C", new PdfArray(doc, new PdfReal(1), new PdfReal(0), new PdfReal(0)));
                        square.Elements.SetObject("/IC", new PdfArray(doc, new PdfReal(1), new PdfReal(0.5), new PdfReal(0)));
                        square.Elements["/CA"] = new PdfReal(0.5);

                        var border = new PdfDictionary(doc);
                        border.Elements.SetInteger("/W", 2);
                        square.Elements.SetObject("/BS", border);
                        // Under the PDF standard, flag 4 is Print. The reply below uses 6, which
                        // is Print plus Hidden.
                        square.Elements.SetInteger("/F", 4);

                        // This /NM value is what the state reply refers to through /IRT, which
                        // links the two annotations.
                        string annoName = "Anno_" + anno.Id.ToString();
                        square.Elements.SetString("/NM", annoName);
                        // PDF date format, built from local time with a fixed +09'00' offset
                        // appended.
                        string pdfDate = "D:" + DateTime.Now.ToString("yyyyMMddHHmmss") + "+09'00'";
                        square.Elements.SetString("/CreationDate", pdfDate);
                        square.Elements.SetString("/M", pdfDate);
                        page.Annotations.Add(square);

                        // Review state as a reply annotation
                        string stateName = null;
                        string review = anno.ReviewStatus ?? "";
                        if (approval == "承認済み") stateName = "Accepted";
                        else if (approval == "却下") stateName = "Rejected";
                        else if (review.Contains("確認済み") || review.Contains("完了")) stateName = "Completed";
                        else if (review.Contains("要再修正") || review.Contains("却下")) stateName = "Rejected";

                        if (!string.IsNullOrEmpty(stateName))
                        {
                            var state = new PdfSharp.Pdf.Annotations.PdfTextAnnotation(doc);
                            state.Elements.SetName("/Subtype", "/Text");
                            state.Elements.SetString("/T", author);
                            state.Elements.SetString("/IRT", annoName);
                            state.Elements.SetName("/RT", "/R");
                            state.Elements.SetName("/IT", "/ReviewState");
                            state.Elements.SetString("/StateModel", "Review");
                            state.Elements.SetString("/State", stateName);
                            state.Elements.SetString("/Contents", "");
                            state.Elements.SetInteger("/F", 6);
                            state.Elements.SetString("/NM", annoName + "_state");
                            state.Elements.SetString("/CreationDate", pdfDate);
                            state.Elements.SetString("/M", pdfDate);
                            page.Annotations.Add(state);
                        }
                    }
                    doc.Save(outputPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("PDFエクスポート失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// The password is protected with DPAPI for the current Windows user and stored as base64,
        /// with Protected set so GetSession knows to decrypt it. Once the new file is written, any
        /// session file next to the executable is deleted, and failures to delete it are ignored.
        /// </summary>
        public void SaveSession(string loginId, string password)
        {
            try {
                string encrypted = EncryptString(password);
                var session = new { LoginId = loginId, Password = encrypted, Timestamp = DateTime.Now, Protected = true };
                string json = JsonConvert.SerializeObject(session);

                string dir = Path.GetDirectoryName(SessionFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(SessionFilePath, json);
                Log("Session saved securely to: " + SessionFilePath);

                if (File.Exists(OldSessionFilePath)) {
                    try {
                        File.Delete(OldSessionFilePath);
                        Log("Old plain session file cleaned up.");
                    } catch { }
                }
            } catch (Exception ex) {
                Log("SaveSession Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The newer file takes precedence over the one beside the executable. A file without a
        /// true Protected flag has its password used as stored. It returns null when there is no
        /// file, the JSON cannot be read, decryption fails or the password is empty.
        /// </summary>
        public string GetSession()
        {
            try {
                string json = null;
                if (File.Exists(SessionFilePath)) {
                    json = File.ReadAllText(SessionFilePath);
                } else if (File.Exists(OldSessionFilePath)) {
                    json = File.ReadAllText(OldSessionFilePath);
                }

                if (string.IsNullOrEmpty(json)) return null;

                try {
                    dynamic data = JsonConvert.DeserializeObject(json);
                    bool isProtected = data.Protected ?? false;
                    string loginId = data.LoginId;
                    string password = data.Password;

                    if (isProtected) {
                        password = DecryptString(password);
                    }
                    if (string.IsNullOrEmpty(password)) return null;

                    // Returns only the login id, the plain password and the timestamp; the
                    // Protected flag is not passed to the page.
                    var session = new { LoginId = loginId, Password = password, Timestamp = (DateTime)data.Timestamp };
                    return JsonConvert.SerializeObject(session);
                } catch (Exception ex) {
                    Log("Session Parse/Decrypt Error: " + ex.Message);
                    return null;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// On failure, the input comes back unchanged. SaveSession still marks it as protected, so
        /// DecryptString later fails on it and GetSession returns null.
        /// </summary>
        private string EncryptString(string text)
        {
            try {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            } catch {
                return text;
            }
        }

        /// <summary>
        /// Returns null for input that is not base64 or cannot be unprotected by the current user,
        /// for example a file copied from another account.
        /// </summary>
        private string DecryptString(string encryptedText)
        {
            try {
                byte[] data = Convert.FromBase64String(encryptedText);
                byte[] decrypted = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            } catch {
                return null;
            }
        }

        public void ClearSession()
        {
            if (File.Exists(SessionFilePath)) File.Delete(SessionFilePath);
            if (File.Exists(OldSessionFilePath)) File.Delete(OldSessionFilePath);
        }

        public void UpdateProjectDetails(int projectId, string name, string client, string deadline, string remarks, int? caseId = null)
        {
            _db.UpdateProjectDetails(projectId, name, client, deadline, remarks, caseId);
        }

        /// <summary>
        /// A bare path is stored as given. A "temp|original" value moves the temporary file into
        /// the project folder root, not a Rev folder, replacing any file with the same name, and
        /// stores the new relative path. The page count is refreshed whenever the stored path
        /// points at an existing file.
        /// </summary>
        public void UpdateProjectPath(int projectId, string filePath)
        {
            string dbPath = filePath;
            if (filePath.Contains("|"))
            {
                var parts = filePath.Split('|');
                string tempName = parts[0];
                string originalName = SanitizeFileName(parts[1]);
                if (!originalName.ToLower().EndsWith(".pdf")) originalName += ".pdf";

                try {
                    var project = _db.GetProject(projectId);
                    string folderSafeName = SanitizeFileName(project?.Name ?? "project");
                    string projectSubDir = Path.Combine("projects", $"{projectId}_{folderSafeName}");
                    string fullProjectDir = Path.Combine(_sharedFolderPath, projectSubDir);

                    if (!Directory.Exists(fullProjectDir)) Directory.CreateDirectory(fullProjectDir);

                    string sourcePath = Path.Combine(_sharedFolderPath, tempName);
                    string destPath = Path.Combine(fullProjectDir, originalName);

                    if (File.Exists(sourcePath))
                    {
                        if (File.Exists(destPath)) File.Delete(destPath);
                        File.Move(sourcePath, destPath);
                        dbPath = Path.Combine(projectSubDir, originalName).Replace("\\", "/");
                        Log($"File for Project {projectId} was updated and moved to {dbPath}");
                    }
                } catch (Exception ex) { Log("Advanced Path Update Failure: " + ex.Message); }
                // 移動できなかった場合は元のパスを残す
                if (dbPath == filePath) throw new Exception("ファイルの差し替えに失敗しました。");
            }

            _db.UpdateProjectPath(projectId, dbPath);

            string fullPath = Path.Combine(_sharedFolderPath, dbPath.Replace("/", "\\"));
            if (File.Exists(fullPath))
            {
                _db.UpdateProjectPageCount(projectId, _pdfService.GetPageCount(fullPath));
            }
        }

        public void UpdateComment(int commentId, string content)
        {
            _db.UpdateComment(commentId, content);
        }

        public void DeleteComment(int id)
        {
            _db.DeleteComment(id);
        }
        public void DeleteAnnotation(int id)
        {
            _db.DeleteAnnotation(id);
        }
        /// <summary>
        /// Stores a base64 image under the revision's images folder and returns its forward-slash
        /// path relative to the shared folder. A revision of 0 or less means the current one.
        /// Errors are logged and rethrown to the caller.
        /// </summary>
        public string SaveCommentImage(int projectId, int revision, string fileName, string base64Data)
        {
            try {
                var projects = _db.GetProjects();
                var project = projects.Find(p => p.Id == projectId);
                if (project == null) throw new Exception("プロジェクトが見つかりません。");

                string folderSafeName = SanitizeFileName(project.Name);
                int targetRev = revision > 0 ? revision : project.CurrentRevision;
                string targetRevDir = $"Rev{targetRev}";
                string imgSubDir = Path.Combine("projects", $"{projectId}_{folderSafeName}", targetRevDir, "images");
                string fullImgDir = Path.Combine(_sharedFolderPath, imgSubDir);

                if (!Directory.Exists(fullImgDir)) Directory.CreateDirectory(fullImgDir);

                // Generate unique filename
                string ext = Path.GetExtension(fileName);
                if (string.IsNullOrEmpty(ext)) ext = ".png";
                // Millisecond timestamps keep names unique for uploads made in quick succession;
                // only the extension of fileName is kept, and it defaults to .png.
                string ts = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                string newFileName = $"img_{ts}{ext}";
                string fullSavePath = Path.Combine(fullImgDir, newFileName);

                // Write Base64 bytes
                byte[] bytes = Convert.FromBase64String(base64Data);
                File.WriteAllBytes(fullSavePath, bytes);

                return Path.Combine(imgSubDir, newFileName).Replace("\\", "/");
            } catch (Exception ex) {
                Log("SaveCommentImage Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// After the update, the project's review status is recalculated, and the change is pushed
        /// to Backlog when status sync is set to "1". Both steps are skipped if the annotation can
        /// no longer be read.
        /// </summary>
        public string UpdateAnnotationStatus(int id, string reviewStatus, string approvalStatus)
        {
            var result = _db.UpdateAnnotationStatus(id, reviewStatus, approvalStatus, _currentUser?.Id);
            
            // Sync back to Backlog
            var anno = _db.GetAnnotation(id);
            if (anno != null) {
                RecalculateProjectStatus(anno.ProjectId);
                
                if (_db.GetSetting("BacklogEnableStatusSync") == "1") {
                    SyncAnnotationStatusToBacklog(anno.ProjectId, reviewStatus, approvalStatus);
                }
            }
            
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Declared async void, so the caller does not wait for it, and its own catch block is the
        /// only place its errors are handled. Only review status "確認済み" is mapped, to Backlog
        /// status id "3"; every other value sends nothing.
        /// </summary>
        private async void SyncAnnotationStatusToBacklog(int projectId, string reviewStatus, string approvalStatus)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project != null && !string.IsNullOrEmpty(project.BacklogIssueKey)) 
                {
                    string spaceUrl = _db.GetSetting("BacklogSpaceUrl");
                    string apiKey = _db.GetSetting("BacklogApiKey");
                    if (!string.IsNullOrEmpty(spaceUrl) && !string.IsNullOrEmpty(apiKey)) 
                    {
                        string statusId = null;
                        if (reviewStatus == "確認済み") statusId = "3";
                        
                        if (statusId != null) {
                            await _backlogService.UpdateIssueAsync(spaceUrl, apiKey, project.BacklogIssueKey, null, null, null, statusId);
                            Log("Backlog Issue " + project.BacklogIssueKey + " status updated to " + statusId + " (ReviewStatus: " + reviewStatus + ")");
                        }
                    }
                }
            } catch (Exception ex) {
                Log("SyncAnnotationStatusToBacklog Error: " + ex.Message);
            }
        }

        public void UpdateProjectRemarks(int projectId, string remarks)
        {
            _db.UpdateProjectRemarks(projectId, remarks);
        }

        /// <summary>
        /// On success, returns the path of the written Markdown file; on failure, returns a string
        /// starting with "Error:".
        /// </summary>
        public string ExportToMarkdown(int projectId, string categoryFilter = null)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project == null) return "Error: Project not found.";
                
                int currentRev = project.CurrentRevision;
                return GenerateMarkdownContent(project, currentRev, saveToFile: true, categoryFilter);
            } catch (Exception ex) {
                Log("Markdown Export Error: " + ex.Message);
                return "Error: " + ex.Message;
            }
        }

        public int LastOpenedProjectId { get; set; }

        /// <summary>
        /// JSON built by hand, for example {"mode": "editor", "projectId": 5}. projectId is 0 until
        /// OpenEditor has run.
        /// </summary>
        public string GetLaunchInfo()
        {
            return $"{{\"mode\": \"{(IsEditorMode ? "editor" : "dashboard")}\", \"projectId\": {LastOpenedProjectId}}}";
        }

        /// <summary>
        /// Goes two levels up from the stored file to reach the project folder. If that folder does
        /// not exist, it opens the file's own folder instead.
        /// </summary>
        public void OpenProjectFolder(int projectId)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project == null || string.IsNullOrEmpty(project.FilePath)) return;

                string relativePath = project.FilePath.Replace("/", "\\");
                string fullFilePath = Path.Combine(_sharedFolderPath, relativePath);
                string fullRevDir = Path.GetDirectoryName(fullFilePath); // Rev1
                string fullPrjDir = Path.GetDirectoryName(fullRevDir); // projects/4_test

                // We want to open the project folder, so fullPrjDir
                if (Directory.Exists(fullPrjDir)) {
                    System.Diagnostics.Process.Start("explorer.exe", fullPrjDir);
                    Log("Opened project root folder: " + fullPrjDir);
                } else if (Directory.Exists(fullRevDir)) {
                    System.Diagnostics.Process.Start("explorer.exe", fullRevDir);
                }
            } catch (Exception ex) {
                Log("OpenFolder Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Records the project as last opened, then creates and shows the editor window on the UI
        /// thread. When the window closes, the dashboard's project list is reloaded if a main view
        /// exists.
        /// </summary>
        public void OpenEditor(int projectId, int revision)
        {
            LastOpenedProjectId = projectId;
            Log($"Opening Editor for Project ID: {projectId} (Rev: {revision})");
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                try {
                    var win = new EditorWindow(this, projectId, revision);
                    
                    // Refresh dashboard AFTER editor is closed
                    win.Closed += async (s, e) => {
                        if (_mainWebView != null) {
                            try {
                                await _mainWebView.ExecuteScriptAsync("if(window.loadProjects) loadProjects();");
                            } catch (Exception ex) {
                                Log("Dashboard Refresh Error: " + ex.Message);
                            }
                        }
                    };
                    
                    win.Show();
                    EditorWindowOpened?.Invoke(win);
                }
                catch (Exception ex) {
                    System.Windows.MessageBox.Show("Editor Open Error: " + ex.Message + "\n" + ex.StackTrace);
                }
            });
        }

        public string GetProjectHistory(int projectId)
        {
            try 
            {
                var history = _db.GetProjectHistory(projectId);
                return JsonConvert.SerializeObject(history);
            } 
            catch (Exception ex) { Log("GetProjectHistory Error: " + ex.Message); return "[]"; }
        }

        /// <summary>
        /// A revision of -1 means the current revision. The Markdown text is returned, not saved,
        /// and errors come back as a string starting with "Error generating report:".
        /// </summary>
        public string GetMarkdownReport(int projectId, int revision, string categoryFilter = null)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project == null) return "Error: Project not found.";
                
                int targetRev = (revision == -1) ? project.CurrentRevision : revision;
                return GenerateMarkdownContent(project, targetRev, saveToFile: false, categoryFilter);
            } catch (Exception ex) {
                return "Error generating report: " + ex.Message;
            }
        }

        /// <summary>
        /// Latest lists the given revision's annotations by page and then id. Previous lists every
        /// earlier revision, newest revision first. The past section appears only when currentRev
        /// &gt; 1. With saveToFile the text is written beside the project's file and the path is
        /// returned; otherwise the text itself is returned.
        /// </summary>
        private string GenerateMarkdownContent(Project project, int currentRev, bool saveToFile, string categoryFilter = null)
        {
            var annotations = _db.GetAnnotationsByProjectId(project.Id);
            var latest = annotations.Where(a => a.Revision == currentRev).OrderBy(a => a.PageNumber).ThenBy(a => a.Id).ToList();
            var previous = annotations.Where(a => a.Revision < currentRev).OrderByDescending(a => a.Revision).ThenBy(a => a.PageNumber).ToList();

            var sb = new System.Text.StringBuilder();

            sb.AppendLine("# L-proof 校正レポート (Build 2026-05-12): " + project.Name);
            sb.AppendLine();
            sb.AppendLine("| 項目 | 内容 |");
            sb.AppendLine("| :--- | :--- |");
            sb.AppendLine("| **プロジェクト名** | " + project.Name + " |");
            sb.AppendLine("| **依頼元** | " + project.ClientName + " |");
            sb.AppendLine($"| **最新リビジョン** | Rev.{currentRev} |");
            sb.AppendLine($"| **出力日時** | {DateTime.Now:yyyy/MM/dd HH:mm} |");
            sb.AppendLine();
            sb.AppendLine("## 📋 指摘詳細一覧（最新）");
            sb.AppendLine();

            if (latest.Count == 0)
            {
                sb.AppendLine("最新リビジョンにおける指摘事項はありません。");
            }
            else
            {
                foreach (var anno in latest)
                {
                    AppendAnnotationDetails(sb, anno, isHistory: false, categoryFilter: categoryFilter);
                }
            }

            if (currentRev > 1)
            {
                sb.AppendLine();
                sb.AppendLine("## 🕒 指摘詳細一覧（過去）");
                sb.AppendLine();
                if (previous.Count == 0)
                {
                    sb.AppendLine("過去のリビジョンにおける指摘事項はありません。");
                }
                else
                {
                    foreach (var anno in previous)
                    {
                        sb.AppendLine($"### [Rev.{anno.Revision}] 指摘 #{anno.Id}");
                        AppendAnnotationDetails(sb, anno, isHistory: true, categoryFilter: categoryFilter);
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine($"> generated by L-proof | {DateTime.Now:yyyy/MM/dd HH:mm}");

            string content = sb.ToString();

            if (saveToFile)
            {
                string fullDocPath = Path.Combine(_sharedFolderPath, project.FilePath.Replace("/", "\\"));
                string dirPath = Path.GetDirectoryName(fullDocPath);
                
                if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

                // For project 5 at revision 2 with filter "回答用", the file name ends in
                // "_5_Rev2_回答用.md"; with no filter there is no suffix.
                string suffix = string.IsNullOrEmpty(categoryFilter) ? "" : "_" + categoryFilter;
                string fileName = $"L-proof_Report_{project.Id}_Rev{currentRev}{suffix}.md";
                string outPath = Path.Combine(dirPath, fileName);
                
                File.WriteAllText(outPath, content, System.Text.Encoding.UTF8);
                return outPath;
            }
            else
            {
                return content;
            }
        }

        /// <summary>
        /// Callers write the heading for history entries themselves, so only current entries get
        /// one here. The "回答用" filter hides other comments but still lists the annotation, unlike
        /// the PDF export. Only "回答用" filters anything, so "内部向け" keeps all comments, and those
        /// comments are marked "【内部】".
        /// </summary>
        private void AppendAnnotationDetails(System.Text.StringBuilder sb, Annotation anno, bool isHistory = false, string categoryFilter = null)
        {
            if (!isHistory)
            {
                sb.AppendLine($"### 📍 指摘 #{anno.Id} ({anno.PageNumber} ページ目)");
            }
            sb.AppendLine($"- **状況**: {anno.ReviewStatus} / {anno.ApprovalStatus}");
            
            string commentsJson = _db.GetCommentsJson(anno.Id);
            var comments = JsonConvert.DeserializeObject<List<dynamic>>(commentsJson);
            
            if (comments != null && comments.Count > 0) 
            {
                foreach (var c in comments) 
                {
                    string cat = c.category != null ? c.category.ToString() : "回答用";
                    if (categoryFilter == "回答用" && cat != "回答用") continue;

                    string catMarker = (cat == "内部向け") ? "【内部】" : "";
                    sb.AppendLine($"  - **{c.userName}** {catMarker}({c.createdAt:MM/dd HH:mm}): {c.content}");
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// An approval with no approver given records the current user as approver. Every status
        /// change posts to Teams when a webhook is set. Only "承認済み" with status sync enabled
        /// updates Backlog, to status id "4".
        /// </summary>
        public void UpdateProjectStatus(int projectId, string status, int? approverId = null)
        {
            // 承認アクションが行われた場合、待機状態でも自動的に自身のIDを承認者として紐づける
            int? finalApproverId = approverId;
            if (!finalApproverId.HasValue && _currentUser != null && status == "承認済み")
            {
                finalApproverId = _currentUser.Id;
            }

            _db.UpdateProjectStatus(projectId, status, finalApproverId);
            Log($"Project {projectId} status updated to {status} by ApproverID: {finalApproverId}");

            // Microsoft Teams: Approval status changed
            string webhookUrl = GetTeamsWebhookUrl();
            if (!string.IsNullOrEmpty(webhookUrl))
            {
                var project = _db.GetProject(projectId);
                string approverName = _currentUser?.Name ?? "不明";
                Task.Run(async () => {
                    await TeamsNotifier.SendApprovalStatusChangedNotificationAsync(
                        webhookUrl,
                        project?.Name ?? "不明",
                        approverName,
                        status
                    );
                });
            }

            // Sync Project Approval Status to Backlog
            if (status == "承認済み" && _db.GetSetting("BacklogEnableStatusSync") == "1") {
                SyncProjectStatusToBacklog(projectId, "4");
            }
        }

        /// <summary>
        /// Declared async void, so UpdateProjectStatus returns before Backlog answers. It does
        /// nothing without an issue key, space URL or API key.
        /// </summary>
        private async void SyncProjectStatusToBacklog(int projectId, string statusId)
        {
            try {
                var project = _db.GetProject(projectId);
                if (project != null && !string.IsNullOrEmpty(project.BacklogIssueKey)) {
                    string spaceUrl = _db.GetSetting("BacklogSpaceUrl");
                    string apiKey = _db.GetSetting("BacklogApiKey");
                    if (!string.IsNullOrEmpty(spaceUrl) && !string.IsNullOrEmpty(apiKey)) {
                        await _backlogService.UpdateIssueAsync(spaceUrl, apiKey, project.BacklogIssueKey, null, null, null, statusId);
                        Log("Backlog Issue " + project.BacklogIssueKey + " status updated to " + statusId + " (Project Approved)");
                    }
                }
            } catch (Exception ex) {
                Log("SyncProjectStatusToBacklog Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Generates the full report set through ExportProjectPdf and discards the JSON result,
        /// including its success flag.
        /// </summary>
        public void ExportProjectDetails(int projectId)
        {
            ExportProjectPdf(projectId);
        }



        /// <summary>
        /// Opens a meeting request for the user to edit and send. A date that parses becomes 09:00
        /// that day for 60 minutes; otherwise Outlook's default time stays. Recipients come from a
        /// JSON string array with empty entries skipped, and Display(true) opens the window
        /// modally.
        /// </summary>
        public void ShowOutlookMeetingWindow(string subject, string body, string dateStr, string recipientsJson)
        {
            try
            {
                Microsoft.Office.Interop.Outlook.Application outlookApp;
                try {
                    outlookApp = new Microsoft.Office.Interop.Outlook.Application();
                } catch (Exception) {
                    System.Windows.MessageBox.Show("Outlookがインストールされていないか、起動できませんでした。\nデスクトップ版 Outlook が必要です。", "Outlook連携エラー", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                var appointment = (Microsoft.Office.Interop.Outlook.AppointmentItem)outlookApp.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem);
                
                appointment.MeetingStatus = Microsoft.Office.Interop.Outlook.OlMeetingStatus.olMeeting; // 1
                appointment.Subject = subject;
                appointment.Body = body;
                
                DateTime meetingDate;
                if (DateTime.TryParse(dateStr, out meetingDate))
                {
                    // デフォルトで指定日の 09:00 - 10:00 に設定
                    appointment.Start = meetingDate.Date.AddHours(9);
                    appointment.Duration = 60; // 60分
                }
                
                var recipientsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(recipientsJson);
                if (recipientsList != null)
                {
                    foreach (var recip in recipientsList)
                    {
                        if (!string.IsNullOrEmpty(recip))
                        {
                            Microsoft.Office.Interop.Outlook.Recipient r = appointment.Recipients.Add(recip);
                            r.Type = (int)Microsoft.Office.Interop.Outlook.OlMeetingRecipientType.olRequired;
                        }
                    }
                }
                
                appointment.Recipients.ResolveAll();
                appointment.Display(true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Outlookの起動に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes four files next to the project's current file: a PDF restricted to "回答用"
        /// comments, a PDF with all comments, and two Markdown reports. Because only "回答用" filters
        /// anything in the Markdown code, the "内部向け" report contains every comment. Report
        /// achievements are counted only when all four succeed.
        /// </summary>
        public string ExportProjectPdf(int projectId)
        {
            var finalResult = new AchievementResult<bool> { Value = true, NewAchievements = new List<AchievementMaster>() };
            try 
            {
                var projects = _db.GetProjects();
                var project = projects.Find(p => p.Id == projectId);
                if (project == null || string.IsNullOrEmpty(project.FilePath)) 
                {
                    System.Windows.MessageBox.Show("プロジェクトまたはファイルが見つかりません。");
                    finalResult.Value = false;
                    return JsonConvert.SerializeObject(finalResult);
                }

                string relativePath = project.FilePath.Replace("/", "\\");
                string fullDocPath = Path.Combine(_sharedFolderPath, relativePath);
                string dirPath = Path.GetDirectoryName(fullDocPath);
                
                if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);

                // ファイル名の重複を避けるため、サフィックスを分ける
                string safeName = SanitizeFileName(project.Name);
                string pdfFileNameExt = $"校正指示_{project.Id}_{safeName}_回答用(外部向け).pdf";
                string pdfFileNameInt = $"校正指示_{project.Id}_{safeName}_内部用.pdf";
                string pdfPathExt = Path.Combine(dirPath, pdfFileNameExt);
                string pdfPathInt = Path.Combine(dirPath, pdfFileNameInt);

                var annotations = _db.GetAllProjectAnnotations(projectId);
                string sourcePathFull = Path.Combine(_sharedFolderPath, project.FilePath);

                // 1. 生成PDFファイル（外部公開用：回答用指摘のみ）
                ExportPdfWithAnnotationsInternal(sourcePathFull, pdfPathExt, annotations, project, categoryFilter: "回答用");

                // 2. 生成PDFファイル（内部共有用：全指摘）
                ExportPdfWithAnnotationsInternal(sourcePathFull, pdfPathInt, annotations, project, categoryFilter: null);

                // 3. 生成Markdown（回答用・内部向け両方を出力）
                ExportToMarkdown(projectId, "回答用");
                ExportToMarkdown(projectId, "内部向け");

                Log("PDF/Markdown (2 types) exported to: " + dirPath);
                System.Windows.MessageBox.Show("レポートのエクスポートが完了しました（回答用・内部向けの2種生成）。\n保存先: " + dirPath);

                // Achievement: Report expert (counting exports)
                if (_currentUser != null) {
                    finalResult.NewAchievements.AddRange(_db.UpdateAchievementProgress(_currentUser.Id, "REPORT_EXPERT", 1));
                    if (IsNightTime()) {
                        finalResult.NewAchievements.AddRange(_db.UpdateAchievementProgress(_currentUser.Id, "NIGHT_OWL", 1));
                    }
                }
            }
            catch (Exception ex) 
            { 
                System.Windows.MessageBox.Show("エクスポート失敗: " + ex.Message); 
                finalResult.Value = false;
            }
            return JsonConvert.SerializeObject(finalResult);
        }

        /// <summary>
        /// Splits on characters not allowed in file names, drops empty pieces, joins the rest with
        /// "_", trims trailing dots and caps the result at 100 characters. For "a:b?." this gives
        /// pieces "a", "b", "." and finally "a_b_". Null or empty input gives "unnamed", but a name
        /// made only of invalid characters gives "".
        /// </summary>
        private string SanitizeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "unnamed";
            char[] invalids = Path.GetInvalidFileNameChars();
            var parts = name.Split(invalids, StringSplitOptions.RemoveEmptyEntries);
            var sanitized = string.Join("_", parts).TrimEnd('.');
            return sanitized.Length > 100 ? sanitized.Substring(0, 100) : sanitized;
        }

        public string GetProjectHistoryList(int projectId)
        {
            return GetProjectHistory(projectId);
        }

        /// <summary>
        /// Only users with role "管理者" may revert. Folders to delete are collected before the
        /// database is reverted, since the revert changes the project and history rows they are
        /// read from. When historyId is not found, targetRev stays 0 and no folders are deleted,
        /// but the database revert still runs.
        /// </summary>
        public async Task<bool> RevertProjectRevision(int projectId, int historyId)
        {
            if (_currentUser == null || _currentUser.Role != "管理者")
            {
                Log("Operation rejected: Admin role required for revert.");
                return false;
            }

            try
            {
                var directoriesToDelete = new List<string>();
                var project = _db.GetProject(projectId);
                var history = _db.GetProjectHistory(projectId);

                // 1. Identify the target revision and gather directories to delete (Rev > targetRev)
                int targetRev = 0;
                var targetRecord = history.Find(h => h.Id == historyId);
                if (targetRecord != null) targetRev = targetRecord.Revision;

                if (targetRev > 0)
                {
                    // Active session directory
                    if (project != null && project.CurrentRevision > targetRev && !string.IsNullOrEmpty(project.FilePath))
                    {
                        string dir = Path.GetDirectoryName(Path.Combine(_sharedFolderPath, project.FilePath));
                        if (!string.IsNullOrEmpty(dir)) directoriesToDelete.Add(dir);
                    }

                    // Historical directories
                    foreach (var h in history)
                    {
                        if (h.Revision > targetRev && !string.IsNullOrEmpty(h.FilePath))
                        {
                            string dir = Path.GetDirectoryName(Path.Combine(_sharedFolderPath, h.FilePath));
                            if (!string.IsNullOrEmpty(dir)) directoriesToDelete.Add(dir);
                        }
                    }
                }

                // 2. Execute Database reversion
                _db.RevertProjectRevision(projectId, historyId);

                // 3. Physical folder deletion
                foreach (string dirPath in directoriesToDelete.Distinct())
                {
                    try
                    {
                        // A folder is removed only if its path contains "Rev", which keeps a web
                        // capture's project folder, or the shared root, from being deleted here.
                        if (Directory.Exists(dirPath) && dirPath.Contains("Rev"))
                        {
                            Directory.Delete(dirPath, true);
                            Log("Successfully deleted folder: " + dirPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Warning: Physical deletion failed for " + dirPath + ": " + ex.Message);
                    }
                }

                Log($"Project {projectId} reverted using history id {historyId} by Admin.");
                return true;
            }
            catch (Exception ex)
            {
                Log("Error reverting revision: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Public so page scripts can log through it as well; messages go to the console with a "JS
        /// Log:" prefix.
        /// </summary>
        public void Log(string message)
        {
            Console.WriteLine("JS Log: " + message);
        }

        /// <summary>
        /// Opens a prefilled mail on the UI thread without waiting for it to close, because
        /// Display(false) is non-modal.
        /// </summary>
        public void ShowOutlookEmailWindow(string to, string subject, string body)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                try {
                    Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
                    Microsoft.Office.Interop.Outlook.MailItem mail = (Microsoft.Office.Interop.Outlook.MailItem)outlook.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
                    mail.To = to;
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.Display(false); // Show the email forms
                } catch (Exception ex) {
                    Log("Outlook Email Error: " + ex.Message);
                    System.Windows.MessageBox.Show("Outlookの起動に失敗しました。Outlookがインストールされているか確認してください。");
                }
            });
        }

        public string GetNotifications()
        {
            if (_currentUser == null) return "[]";
            var notes = _db.GetUnreadNotifications(_currentUser.Id);
            return JsonConvert.SerializeObject(notes);
        }

        public void MarkNotificationAsRead(int id)
        {
            _db.MarkNotificationAsRead(id);
        }

        public void MarkAllNotificationsAsRead()
        {
            if (_currentUser != null)
            {
                _db.MarkAllNotificationsAsRead(_currentUser.Id);
            }
        }

        /// <summary>
        /// With no annotations the status is "未実施". If any annotation has a review status other
        /// than "確認済み" it is "レビュー中", otherwise "完了". For three annotations of which one is "未確認",
        /// the result is "レビュー中". Errors are logged, not thrown.
        /// </summary>
        private void RecalculateProjectStatus(int projectId)
        {
            try
            {
                var all = _db.GetAllProjectAnnotations(projectId);
                string newStatus = "未実施";
                if (all.Count > 0)
                {
                    // Use ReviewStatus (校正者側) to determine completion state
                    bool anyUnconfirmed = all.Any(a => a.ReviewStatus != "確認済み");
                    newStatus = anyUnconfirmed ? "レビュー中" : "完了";
                }
                
                _db.UpdateProjectReviewStatus(projectId, newStatus);
                Log($"Project {projectId} review status auto-updated to: {newStatus}");
            }
            catch (Exception ex)
            {
                Log("Status Recalculate Error: " + ex.Message);
            }
        }

        private bool IsNightTime()
        {
            int hour = DateTime.Now.Hour;
            // Covers 17:00 through 02:59 local time; for example 16:59 is false, and 17:00 and
            // 02:00 are true.
            return hour >= 17 || hour < 3;
        }

        public string GetTeamsWebhookUrl()
        {
            return _db.GetSetting("TeamsWebhookUrl") ?? "";
        }

        /// <summary>
        /// Changes from anyone who is not "管理者" are ignored without an error.
        /// </summary>
        public void SaveTeamsWebhookUrl(string url)
        {
            if (_currentUser?.Role == "管理者")
            {
                _db.SaveSetting("TeamsWebhookUrl", url);
                Log("Teams Webhook URL updated by " + _currentUser.Name);
            }
        }

        public string GetTeamsRequestWebhookUrl()
        {
            return _db.GetSetting("TeamsRequestWebhookUrl") ?? "";
        }

        public void SaveTeamsRequestWebhookUrl(string url)
        {
            if (_currentUser?.Role == "管理者")
            {
                _db.SaveSetting("TeamsRequestWebhookUrl", url);
                Log("Teams Request Webhook URL updated by " + _currentUser.Name);
            }
        }

        public string GetOfficeInstallationStatus()
        {
            return _officeConverter.GetInstallationStatus().ToString();
        }

        /// <summary>
        /// Only "管理者" may call this. Existing Projects, Exports and Temp folders are moved into a
        /// timestamped backup folder inside the shared folder, and the backup folder is created
        /// only if there is something to move. A failed move is ignored, and the project tables are
        /// cleared either way.
        /// </summary>
        public void InitializeApp()
        {
            if (_currentUser?.Role != "管理者")
            {
                throw new Exception("管理者権限が必要です。");
            }

            try 
            {
                // 1. Move physical folders to backup
                if (Directory.Exists(_sharedFolderPath))
                {
                    string backupFolderName = "Backup_Initialized_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string backupFolderPath = Path.Combine(_sharedFolderPath, backupFolderName);
                    
                    // Target directories to archive
                    string[] dirsToArchive = new string[] { "Projects", "Exports", "Temp" };
                    foreach (var dirName in dirsToArchive)
                    {
                        string originalPath = Path.Combine(_sharedFolderPath, dirName);
                        if (Directory.Exists(originalPath))
                        {
                            if (!Directory.Exists(backupFolderPath))
                            {
                                Directory.CreateDirectory(backupFolderPath);
                            }
                            string destPath = Path.Combine(backupFolderPath, dirName);
                            try 
                            {
                                Directory.Move(originalPath, destPath);
                            }
                            catch { /* If lock persists, we ignore and keep going with DB reset */ }
                        }
                    }
                }

                // 2. Clear all tables
                _db.ClearAllProjectData();
                
                Log("Application initialized (data archived) by " + _currentUser.Name);
            }
            catch (Exception ex)
            {
                Log("InitializeApp Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The author name is taken from the logged-in user, or "Unknown" when nobody is logged in.
        /// </summary>
        public void AddStamp(int projectId, int page, double x, double y, string type, int revision)
        {
            string userName = _currentUser?.Name ?? "Unknown";
            _db.AddStamp(projectId, page, x, y, type, userName, revision);
            Log($"Stamp added: {type} at ({x}, {y}) on page {page} by {userName} (Rev {revision})");
        }

        public string GetStamps(int projectId, int page, int revision)
        {
            var stamps = _db.GetStampsByPage(projectId, page, revision);
            return JsonConvert.SerializeObject(stamps);
        }

        public void DeleteStamp(int id)
        {
            _db.DeleteStamp(id);
            Log($"Stamp {id} deleted");
        }

        public void UpdateStampPosition(int id, double x, double y)
        {
            _db.UpdateStampPosition(id, x, y);
            Log($"Stamp {id} position updated to ({x}, {y})");
        }

        /// <summary>
        /// The image is saved under stamps/custom and linked to the user's slot. The file name has
        /// one-second resolution and includes the slot index. Any error, including no logged-in
        /// user, is logged and returns null.
        /// </summary>
        public string SaveCustomStamp(int slotIndex, string name, string base64Data)
        {
            try {
                // Save image to Shared/stamps/custom/custom_N_timestamp.png
                string subDir = Path.Combine("stamps", "custom");
                string fullDir = Path.Combine(_sharedFolderPath, subDir);
                if (!Directory.Exists(fullDir)) Directory.CreateDirectory(fullDir);

                string fileName = $"custom_{slotIndex}_{DateTime.Now:yyyyMMddHHmmss}.png";
                string fullPath = Path.Combine(fullDir, fileName);

                byte[] bytes = Convert.FromBase64String(base64Data);
                File.WriteAllBytes(fullPath, bytes);

                string dbPath = Path.Combine(subDir, fileName).Replace("\\", "/");
                _db.SaveCustomStamp(_currentUser.Id, slotIndex, name, dbPath);
                return dbPath;
            } catch (Exception ex) {
                Log("SaveCustomStamp Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Requires a logged-in user; with none, reading _currentUser.Id throws to the caller.
        /// </summary>
        public string GetCustomStamps()
        {
            var data = _db.GetCustomStamps(_currentUser.Id);
            return JsonConvert.SerializeObject(data);
        }

        public void DeleteCustomStamp(int slotIndex)
        {
            _db.DeleteCustomStamp(_currentUser.Id, slotIndex);
            Log($"Custom stamp at slot {slotIndex} deleted from DB for user {_currentUser.Id}");
        }

        /// <summary>
        /// Missing settings come back as "" for values and "0" for the three toggles, so the page
        /// always receives every field.
        /// </summary>
        public string GetBacklogSettings()
        {
            var data = new {
                SpaceUrl = _db.GetSetting("BacklogSpaceUrl") ?? "",
                ApiKey = _db.GetSetting("BacklogApiKey") ?? "",
                ProjectKey = _db.GetSetting("BacklogProjectKey") ?? "",
                IssueTypeId = _db.GetSetting("BacklogDefaultIssueTypeId") ?? "",
                PriorityId = _db.GetSetting("BacklogDefaultPriorityId") ?? "",
                EnableAutoIssue = _db.GetSetting("BacklogEnableAutoIssue") ?? "0",
                EnableStatusSync = _db.GetSetting("BacklogEnableStatusSync") ?? "0",
                EnableCommentSync = _db.GetSetting("BacklogEnableCommentSync") ?? "0"
            };
            return JsonConvert.SerializeObject(data);
        }

        public void SaveBacklogSettings(string spaceUrl, string apiKey, string projectKey)
        {
            _db.SaveSetting("BacklogSpaceUrl", spaceUrl);
            _db.SaveSetting("BacklogApiKey", apiKey);
            _db.SaveSetting("BacklogProjectKey", projectKey);
        }

        public async Task<bool> TestBacklogConnection(string spaceUrl, string apiKey)
        {
            return await _backlogService.TestConnectionAsync(spaceUrl, apiKey);
        }

        /// <summary>
        /// The Backlog calls below log errors and return null, or "[]" for lists, instead of
        /// throwing, so the page only has to check for empty results.
        /// </summary>
        public async Task<string> CreateBacklogIssue(string spaceUrl, string apiKey, string projectId, string summary, string description, string issueTypeId, string priorityId, string dueDate)
        {
            try {
                return await _backlogService.CreateIssueAsync(spaceUrl, apiKey, projectId, summary, description, issueTypeId, priorityId, dueDate);
            } catch (Exception ex) {
                Log("Backlog CreateIssue Error: " + ex.Message);
                return null;
            }
        }

        public async Task<string> GetBacklogProjects(string spaceUrl, string apiKey)
        {
            try {
                var projects = await _backlogService.GetProjectsAsync(spaceUrl, apiKey);
                return JsonConvert.SerializeObject(projects);
            } catch (Exception ex) {
                Log("Backlog GetProjects Error: " + ex.Message);
                return "[]";
            }
        }

        public async Task<string> GetBacklogIssueTypes(string spaceUrl, string apiKey, string projectIdOrKey)
        {
            try {
                var types = await _backlogService.GetIssueTypesAsync(spaceUrl, apiKey, projectIdOrKey);
                return JsonConvert.SerializeObject(types);
            } catch (Exception ex) {
                Log("Backlog GetIssueTypes Error: " + ex.Message);
                return "[]";
            }
        }

        public async Task<string> GetBacklogPriorities(string spaceUrl, string apiKey)
        {
            try {
                var priorities = await _backlogService.GetPrioritiesAsync(spaceUrl, apiKey);
                return JsonConvert.SerializeObject(priorities);
            } catch (Exception ex) {
                Log("Backlog GetPriorities Error: " + ex.Message);
                return "[]";
            }
        }

        public async Task<string> ResolveBacklogProject(string spaceUrl, string apiKey, string projectKey)
        {
            try {
                var project = await _backlogService.GetProjectAsync(spaceUrl, apiKey, projectKey);
                return JsonConvert.SerializeObject(project);
            } catch (Exception ex) {
                Log("Backlog ResolveProject Error: " + ex.Message);
                return null;
            }
        }

        public void SaveBacklogExtendedSettings(string projectId, string issueTypeId, string priorityId)
        {
            _db.SaveSetting("BacklogProjectId", projectId);
            _db.SaveSetting("BacklogDefaultIssueTypeId", issueTypeId);
            _db.SaveSetting("BacklogDefaultPriorityId", priorityId);
        }

        /// <summary>
        /// Stored as "1" and "0", the only values the checks elsewhere compare against.
        /// </summary>
        public void SaveBacklogFeatureToggles(bool autoIssue, bool statusSync, bool commentSync)
        {
            _db.SaveSetting("BacklogEnableAutoIssue", autoIssue ? "1" : "0");
            _db.SaveSetting("BacklogEnableStatusSync", statusSync ? "1" : "0");
            _db.SaveSetting("BacklogEnableCommentSync", commentSync ? "1" : "0");
            Log($"Backlog Feature Toggles Updated: AutoIssue={autoIssue}, StatusSync={statusSync}, CommentSync={commentSync}");
        }

        /// <summary>
        /// Each search hit becomes an annotation on the given revision with status "未確認" and a
        /// "指摘事項" comment naming the search term, authored by the current user or id 0. The review
        /// status is recalculated only when something was marked. Returns the number of hits; 0
        /// also covers empty text, a missing project or a missing file.
        /// </summary>
        public int AutoMarkWord(int projectId, int revision, string searchText)
        {
            EnsureInitialized();
            if (string.IsNullOrEmpty(searchText)) return 0;
            if (_textSearchService == null) return 0;
            
            var project = _db.GetProject(projectId);
            if (project == null) return 0;

            string fullPath = Path.Combine(_sharedFolderPath, project.FilePath);
            if (!File.Exists(fullPath)) return 0;

            var results = _textSearchService.SearchWord(fullPath, searchText);
            int count = 0;
            TextSearchService.SearchResult firstResult = null;

            foreach (var res in results)
            {
                if (firstResult == null) firstResult = res;
                int annoId = _db.CreateAnnotation(projectId, res.PageNumber, res.X, res.Y, res.Width, res.Height, "未確認", revision);
                string commentContent = $"【自動検索：{searchText}】";
                _db.AddComment(annoId, _currentUser?.Id ?? 0, commentContent, "指摘事項");
                count++;
            }
            if (count > 0) RecalculateProjectStatus(projectId);

            // --- DEBUG DIAGNOSTIC VISUALIZATION ---
            if (firstResult != null)
            {
                try {
                    var pdfService = new PdfService();
                    int debugPageNum = firstResult.PageNumber;
                    using (var pageBitmap = pdfService.RenderPageToBitmap(fullPath, debugPageNum - 1, 96))
                    {
                        if (pageBitmap != null)
                        {
                            using (var g = Graphics.FromImage(pageBitmap))
                            {
                                foreach (var r in results.Where(res => res.PageNumber == debugPageNum))
                                {
                                    using (var p = new Pen(r.FromOcr ? Color.Blue : Color.Red, 2))
                                    {
                                        g.DrawRectangle(p, (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
                                        // Draw text label showing where it was found and its precise X, Y coordinates
                                        using (var font = new Font("Arial", 8))
                                        {
                                            g.DrawString($"{(r.FromOcr ? "OCR" : "TXT")}: {r.X:F0},{r.Y:F0}", font, Brushes.Magenta, (float)r.X, (float)r.Y - 12);
                                        }
                                    }
                                }
                            }
                            // Save debug image into runtime folder
                            string debugPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_render.png");
                            pageBitmap.Save(debugPath, System.Drawing.Imaging.ImageFormat.Png);
                            System.Diagnostics.Debug.WriteLine($"[Debug] Visual diagnostic image saved to: {debugPath}");
                        }
                    }
                } catch (Exception dbgEx) {
                    System.Diagnostics.Debug.WriteLine($"[Debug] Visual diagnostic error: {dbgEx.Message}");
                }
            }

            Log($"Auto-marked {count} locations for word '{searchText}' in Project {projectId}.");
            return count;
        }

        /// <summary>
        /// Only a logged-in "レビュー者" triggers it, and only when a Teams webhook is set; the message
        /// is sent on a background task.
        /// </summary>
        public void NotifyReviewFinished(int projectId)
        {
            if (_currentUser == null || _currentUser.Role != "レビュー者") return;

            // Teams Notification
            string webhookUrl = GetTeamsWebhookUrl();
            if (!string.IsNullOrEmpty(webhookUrl))
            {
                var project = _db.GetProject(projectId);
                string reviewerName = _currentUser.Name;
                Task.Run(async () => {
                    await TeamsNotifier.SendReviewFinishedNotificationAsync(
                        webhookUrl,
                        project?.Name ?? "不明",
                        reviewerName
                    );
                });
            }
        }
        /// <summary>
        /// Returns an empty list before Initialize, when _db is still null.
        /// </summary>
        public List<string> GetConflictFiles()
        {
            return _db?.ConflictFiles ?? new List<string>();
        }
    }
}
