/*
 * Stores the proofreading app's data in two SQLite files. A shared database in the folder given at
 * construction holds users, cases, projects and their revisions, annotations, comments,
 * notifications, stamps, settings and achievements. A per-user local database holds presence and
 * custom stamp slots. Initialize must run before any other call: it creates or migrates both
 * schemas, hashes stored passwords and syncs the achievement definitions. Most methods open their
 * own connection and close it before returning. Many project, annotation, comment and notification
 * writes bump a counter in SystemVersion, and several actions feed UpdateAchievementProgress,
 * returning newly unlocked achievements to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using ProofreadingApp.Models;
using Newtonsoft.Json;

namespace ProofreadingApp.Data
{
    /// <summary>
    /// Keeps no open handles between calls; its only state is the paths, the connection strings and
    /// the conflict list. Each database method opens a fresh SQLiteConnection, runs its statements
    /// and disposes it. A method that calls another, such as the achievement helpers, therefore
    /// opens a second connection while its own may still be open.
    /// </summary>
    public class DatabaseHelper
    {
        /// <summary>
        /// Full path of proofreading.db inside the shared folder; CheckForConflictFiles also takes
        /// the folder to scan from this path.
        /// </summary>
        private string _dbPath;
        /// <summary>
        /// Shared connection string. Delete journal mode keeps everything in the single database
        /// file plus a short-lived rollback journal, without the -wal and -shm side files that WAL
        /// mode uses. The 20-second busy timeout lets a writer wait for another client's lock
        /// instead of failing at once. Pooling=False closes the file when each connection is
        /// disposed, so no idle handle keeps holding it.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Filled by CheckForConflictFiles during Initialize. It lists copies of the shared
        /// database whose names match the conflict patterns and that were not deleted for being
        /// older than 24 hours. It is cleared at the start of each scan, so it only reflects the
        /// latest Initialize call.
        /// </summary>
        public List<string> ConflictFiles { get; private set; } = new List<string>();

        /// <summary>
        /// Path of the local database, in an L-Proof subfolder of the current user's
        /// LocalApplicationData folder; the constructor creates the subfolder if it is missing.
        /// </summary>
        private string _localDbPath;
        /// <summary>
        /// Local connection string: WAL journaling, a 5-second busy timeout and pooled connections,
        /// since this file lives in the local profile rather than in the shared folder.
        /// </summary>
        private string _localConnectionString;

        /// <summary>
        /// Only builds paths and connection strings and makes sure the local folder exists. No
        /// database file is opened or created until Initialize runs.
        /// </summary>
        public DatabaseHelper(string sharedFolderPath)
        {
            // The shared file name is fixed, and CheckForConflictFiles searches for copies whose
            // names start from the same base.
            _dbPath = Path.Combine(sharedFolderPath, "proofreading.db");
            // Busy Timeout を長くし、Pooling=False でロックを即座に解放する
            _connectionString = $"Data Source={_dbPath};Version=3;Journal Mode=Delete;Busy Timeout=20000;Pooling=False;";

            // ローカルDB (WAL対応)
            string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L-Proof");
            if (!Directory.Exists(localAppData)) Directory.CreateDirectory(localAppData);
            _localDbPath = Path.Combine(localAppData, "local_system.db");
            _localConnectionString = $"Data Source={_localDbPath};Version=3;Journal Mode=WAL;Busy Timeout=5000;Pooling=True;";
        }

                // DB初期化
                public void Initialize()
                {
                    // Runs first so the conflict list reflects the folder before the shared file
                    // is touched. The order after that matters: the schema must be created or
                    // migrated before HashPlainPasswords reads the Password column, and the local
                    // database is handled only after the shared one.
                    CheckForConflictFiles();
                    // 共有DB (Delete)
                    if (!File.Exists(_dbPath))
                    {
                        // A missing file means a fresh install: create an empty file, then build
                        // the full schema and seed data. An existing file instead goes through
                        // MigrateSharedDatabase, which adds any missing tables and columns.
                        SQLiteConnection.CreateFile(_dbPath);
                        InitializeSharedDatabase();
                    }
                    else
                    {
                        MigrateSharedDatabase();
                    }
                    // Runs on every start, after seed or migration may have inserted unhashed
                    // passwords. It converts any stored password not yet in PBKDF2 form.
                    // VerifyPassword rejects values in any other form, so without this step those
                    // users could not log in.
                    HashPlainPasswords();
                    // Applies the journal mode and synchronous level to the file itself, matching
                    // the connection string. Any failure, such as another client holding a lock,
                    // is swallowed so that startup continues.
                    try {
                        using (var conn = new SQLiteConnection(_connectionString)) {
                            conn.Open();
                            using (var cmd = new SQLiteCommand("PRAGMA journal_mode=DELETE; PRAGMA synchronous=NORMAL;", conn)) {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    } catch { }
        
                    // ローカルDB (WAL)
                    if (!File.Exists(_localDbPath))
                    {
                        SQLiteConnection.CreateFile(_localDbPath);
                        InitializeLocalDatabase();
                    }
                    else
                    {
                        MigrateLocalDatabase();
                    }
                    // Runs last because it writes into the Achievements table created above and
                    // bumps SystemVersion on the shared file.
                    SyncAchievementDefinitions();
                }

        /// <summary>
        /// Builds the full current schema in one batch of CREATE TABLE IF NOT EXISTS statements,
        /// then seeds data. Columns here must stay in step with MigrateSharedDatabase, which brings
        /// older files to the same shape by adding columns one at a time.
        /// </summary>
        private void InitializeSharedDatabase()
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                string sql = @"
                    CREATE TABLE IF NOT EXISTS Users (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        Role TEXT NOT NULL,
                        LoginId TEXT,
                        Password TEXT,
                        Email TEXT,
                        BacklogUserId TEXT
                    );
                    CREATE TABLE IF NOT EXISTS Cases (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        Name TEXT NOT NULL,
                        ClientName TEXT,
                        Deadline TEXT,
                        Status TEXT DEFAULT '未完了',
                        BacklogIssueKey TEXT,
                        Remarks TEXT,
                        CreatedAt DATETIME NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Projects (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        CaseId INTEGER,
                        Name TEXT NOT NULL,
                        FilePath TEXT NOT NULL,
                        ClientName TEXT,
                        Deadline TEXT,
                        ReviewStatus TEXT DEFAULT '未着手',
                        ApprovalStatus TEXT DEFAULT '未承認',
                        ApproverId INTEGER,
                        Remarks TEXT,
                        CurrentRevision INTEGER DEFAULT 1,
                        BacklogIssueKey TEXT,
                        PageCount INTEGER DEFAULT 0,
                        CreatorId INTEGER,
                        CreatedAt DATETIME NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS ProjectHistory (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId INTEGER,
                        Revision INTEGER,
                        FilePath TEXT NOT NULL,
                        CreatedAt DATETIME NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS Annotations (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId INTEGER,
                        PageNumber INTEGER,
                        X REAL,
                        Y REAL,
                        Width REAL,
                        Height REAL,
                        Status TEXT,
                        ReviewStatus TEXT DEFAULT '未確認',
                        ApprovalStatus TEXT DEFAULT '未承認',
                        Revision INTEGER DEFAULT 1
                    );
                    CREATE TABLE IF NOT EXISTS Comments (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        AnnotationId INTEGER,
                        UserId INTEGER,
                        Content TEXT,
                        Category TEXT DEFAULT '回答用',
                        ImagePath TEXT,
                        CreatedAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS Notifications (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        TargetUserId INTEGER,
                        FromUserId INTEGER,
                        ProjectId INTEGER,
                        AnnotationId INTEGER,
                        Message TEXT,
                        Type TEXT,
                        IsRead INTEGER DEFAULT 0,
                        CreatedAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS Stamps (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ProjectId INTEGER,
                        PageNumber INTEGER,
                        X REAL,
                        Y REAL,
                        Type TEXT,
                        UserName TEXT,
                        Revision INTEGER DEFAULT 1,
                        CreatedAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS SystemSettings (
                        Key TEXT PRIMARY KEY,
                        Value TEXT
                    );
                    CREATE TABLE IF NOT EXISTS SystemVersion (
                        Id INTEGER PRIMARY KEY,
                        Version INTEGER DEFAULT 1,
                        UpdatedAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS Achievements (Id INTEGER PRIMARY KEY AUTOINCREMENT, Key TEXT UNIQUE NOT NULL, Title TEXT NOT NULL, Description TEXT, Icon TEXT, TargetValue INTEGER DEFAULT 1);
                    CREATE TABLE IF NOT EXISTS UserAchievements (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER, AchievementKey TEXT, CurrentValue INTEGER DEFAULT 0, IsUnlocked INTEGER DEFAULT 0, UnlockedAt DATETIME);
                ";
                // ExecuteNonQuery runs every statement of the batch in order on this connection.
                using (var cmd = new SQLiteCommand(sql, conn)) { cmd.ExecuteNonQuery(); }

                // 初期データ投入 (admin を最初に作成)
                var userCountSql = "SELECT COUNT(*) FROM Users";
                using (var cmd = new SQLiteCommand(userCountSql, conn))
                {
                    // Seeds four starter users, one for each role including the admin account,
                    // only when Users is empty. Their passwords are inserted unhashed here;
                    // HashPlainPasswords, which Initialize calls right after, converts them.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        string initialUsers = @"
                            INSERT INTO Users (Name, Role, LoginId, Password, Email) VALUES ('起票者1', '起票者', 'user1', 'pass1', 'user1@example.com');
                            INSERT INTO Users (Name, Role, LoginId, Password, Email) VALUES ('レビュー者1', 'レビュー者', 'rev1', 'pass1', 'reviewer1@example.com');
                            INSERT INTO Users (Name, Role, LoginId, Password, Email) VALUES ('承認者1', '承認者', 'app1', 'pass1', 'approver1@example.com');
                            INSERT INTO Users (Name, Role, LoginId, Password, Email) VALUES ('システム管理者', '管理者', 'admin', 'admin', 'admin@example.com');
                        ";
                        using (var c2 = new SQLiteCommand(initialUsers, conn)) { c2.ExecuteNonQuery(); }
                    }
                }
                
                // SystemVersionの初期化
                var verCheckSql = "SELECT COUNT(*) FROM SystemVersion";
                using (var cmd = new SQLiteCommand(verCheckSql, conn))
                {
                    // Creates the single SystemVersion row with Id 1 and version 1.
                    // UpdateSystemVersion and GetSystemVersion only ever address Id 1. Without
                    // this row an increment would update nothing and every read would return 0.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        string initVer = "INSERT INTO SystemVersion (Id, Version, UpdatedAt) VALUES (1, 1, @now)";
                        using (var vCmd = new SQLiteCommand(initVer, conn))
                        {
                            vCmd.Parameters.AddWithValue("@now", DateTime.Now);
                            vCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the two local tables. UserPresence keys on UserId, so it holds one row per user.
        /// CustomStamps keys on UserId and SlotIndex, so it holds one row per slot. The INSERT OR
        /// REPLACE calls further down rely on these keys to overwrite a row instead of adding a
        /// duplicate.
        /// </summary>
        private void InitializeLocalDatabase()
        {
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                string sql = @"
                    CREATE TABLE IF NOT EXISTS UserPresence (
                        UserId INTEGER PRIMARY KEY,
                        ProjectId INTEGER,
                        LastActiveAt DATETIME
                    );
                    CREATE TABLE IF NOT EXISTS CustomStamps (
                        UserId INTEGER,
                        SlotIndex INTEGER,
                        Name TEXT,
                        ImagePath TEXT,
                        CreatedAt DATETIME,
                        PRIMARY KEY (UserId, SlotIndex)
                    );
                ";
                using (var cmd = new SQLiteCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
            }
        }

        /// <summary>
        /// Brings an existing shared file to the current schema without losing data. It first
        /// creates any missing tables in a minimal form. It then compares each table's columns,
        /// read through GetTableColumns, with the expected list and adds what is missing with ALTER
        /// TABLE ADD COLUMN, whose DEFAULT fills existing rows. Every step checks before it changes
        /// anything, so running this on an up-to-date file leaves it as it was.
        /// </summary>
        private void MigrateSharedDatabase()
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // テーブルがなければ作成
                string createTables = @"
                    CREATE TABLE IF NOT EXISTS Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Role TEXT, LoginId TEXT, Password TEXT, Email TEXT);
                    CREATE TABLE IF NOT EXISTS Projects (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, FilePath TEXT, CreatedAt DATETIME);
                    CREATE TABLE IF NOT EXISTS Annotations (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId INTEGER, PageNumber INTEGER, X REAL, Y REAL, Width REAL, Height REAL);
                    CREATE TABLE IF NOT EXISTS Comments (Id INTEGER PRIMARY KEY AUTOINCREMENT, AnnotationId INTEGER, UserId INTEGER, Content TEXT, CreatedAt DATETIME);
                    CREATE TABLE IF NOT EXISTS ProjectHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId INTEGER, Revision INTEGER, FilePath TEXT, CreatedAt DATETIME);
                    CREATE TABLE IF NOT EXISTS Notifications (Id INTEGER PRIMARY KEY AUTOINCREMENT, TargetUserId INTEGER, Message TEXT, CreatedAt DATETIME);
                    CREATE TABLE IF NOT EXISTS Stamps (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId INTEGER, PageNumber INTEGER, X REAL, Y REAL, Type TEXT, CreatedAt DATETIME);
                    CREATE TABLE IF NOT EXISTS Achievements (Id INTEGER PRIMARY KEY AUTOINCREMENT, Key TEXT UNIQUE NOT NULL, Title TEXT NOT NULL, Description TEXT, Icon TEXT, TargetValue INTEGER DEFAULT 1);
                    CREATE TABLE IF NOT EXISTS UserAchievements (Id INTEGER PRIMARY KEY AUTOINCREMENT, UserId INTEGER, AchievementKey TEXT, CurrentValue INTEGER DEFAULT 0, IsUnlocked INTEGER DEFAULT 0, UnlockedAt DATETIME);
                ";
                // The Achievements definition includes UNIQUE on Key. SyncAchievementDefinitions
                // uses ON CONFLICT(Key), which only works when that unique constraint exists.
                using (var cmd = new SQLiteCommand(createTables, conn)) { cmd.ExecuteNonQuery(); }

                // Annotationsのマイグレーション
                var columns = GetTableColumns(conn, "Annotations");
                // Existing annotations receive '未確認', '未承認' and revision 1. Rows made before these
                // columns existed therefore read as unchecked, unapproved first-revision items.
                if (!columns.Contains("ReviewStatus")) { using (var cmd = new SQLiteCommand("ALTER TABLE Annotations ADD COLUMN ReviewStatus TEXT DEFAULT '未確認'", conn)) cmd.ExecuteNonQuery(); }
                if (!columns.Contains("ApprovalStatus")) { using (var cmd = new SQLiteCommand("ALTER TABLE Annotations ADD COLUMN ApprovalStatus TEXT DEFAULT '未承認'", conn)) cmd.ExecuteNonQuery(); }
                if (!columns.Contains("Revision")) { using (var cmd = new SQLiteCommand("ALTER TABLE Annotations ADD COLUMN Revision INTEGER DEFAULT 1", conn)) cmd.ExecuteNonQuery(); }

                // Users columns are added before the admin check below, because that query filters
                // on LoginId.
                var userCols = GetTableColumns(conn, "Users");
                if (!userCols.Contains("LoginId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Users ADD COLUMN LoginId TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!userCols.Contains("Password")) { using (var cmd = new SQLiteCommand("ALTER TABLE Users ADD COLUMN Password TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!userCols.Contains("Email")) { using (var cmd = new SQLiteCommand("ALTER TABLE Users ADD COLUMN Email TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!userCols.Contains("BacklogUserId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Users ADD COLUMN BacklogUserId TEXT", conn)) cmd.ExecuteNonQuery(); }

                // 初期管理者（システム管理者）がいない場合作成
                var adminExists = "SELECT COUNT(*) FROM Users WHERE LoginId = 'admin'";
                // Adds an admin account when no row has LoginId 'admin', even if other users
                // exist, so the migrated file always has an admin login. The password is stored
                // unhashed here and is converted by HashPlainPasswords in Initialize.
                using (var cmd = new SQLiteCommand(adminExists, conn))
                {
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        using (var c2 = new SQLiteCommand("INSERT INTO Users (Name, Role, LoginId, Password) VALUES ('システム管理者', '管理者', 'admin', 'admin')", conn)) { c2.ExecuteNonQuery(); }
                    }
                }

                // Comments migration
                var commentCols = GetTableColumns(conn, "Comments");
                if (!commentCols.Contains("Category")) { using (var cmd = new SQLiteCommand("ALTER TABLE Comments ADD COLUMN Category TEXT DEFAULT '回答用'", conn)) cmd.ExecuteNonQuery(); }
                if (!commentCols.Contains("ImagePath")) { using (var cmd = new SQLiteCommand("ALTER TABLE Comments ADD COLUMN ImagePath TEXT", conn)) cmd.ExecuteNonQuery(); }

                // Projects migration
                var projectCols = GetTableColumns(conn, "Projects");
                // Each Projects column is added only if it is absent. The order does not matter,
                // because every added column is nullable or has a default.
                if (!projectCols.Contains("ApprovalStatus")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN ApprovalStatus TEXT DEFAULT '未承認'", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("ApproverId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN ApproverId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("ClientName")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN ClientName TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("Deadline")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN Deadline TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("ReviewStatus")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN ReviewStatus TEXT DEFAULT '未着手'", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("Remarks")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN Remarks TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("CurrentRevision")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN CurrentRevision INTEGER DEFAULT 1", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("CreatorId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN CreatorId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("CaseId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN CaseId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("BacklogIssueKey")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN BacklogIssueKey TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!projectCols.Contains("PageCount")) { using (var cmd = new SQLiteCommand("ALTER TABLE Projects ADD COLUMN PageCount INTEGER DEFAULT 0", conn)) cmd.ExecuteNonQuery(); }

                // Casesの作成 (もし存在しない場合)
                using (var cmd = new SQLiteCommand(@"
                    CREATE TABLE IF NOT EXISTS Cases (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                        Name TEXT, 
                        ClientName TEXT, 
                        Deadline TEXT, 
                        Status TEXT DEFAULT '未完了',
                        BacklogIssueKey TEXT,
                        Remarks TEXT,
                        CreatedAt DATETIME
                    )
                ", conn)) { cmd.ExecuteNonQuery(); }

                // Notifications migration
                var notificationCols = GetTableColumns(conn, "Notifications");
                // Existing notifications become unread (IsRead 0), with NULL sender, project and
                // type. The inner joins in GetUnreadNotifications leave out rows with a NULL
                // sender or project.
                if (!notificationCols.Contains("FromUserId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Notifications ADD COLUMN FromUserId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!notificationCols.Contains("ProjectId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Notifications ADD COLUMN ProjectId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!notificationCols.Contains("AnnotationId")) { using (var cmd = new SQLiteCommand("ALTER TABLE Notifications ADD COLUMN AnnotationId INTEGER", conn)) cmd.ExecuteNonQuery(); }
                if (!notificationCols.Contains("Type")) { using (var cmd = new SQLiteCommand("ALTER TABLE Notifications ADD COLUMN Type TEXT", conn)) cmd.ExecuteNonQuery(); }
                if (!notificationCols.Contains("IsRead")) { using (var cmd = new SQLiteCommand("ALTER TABLE Notifications ADD COLUMN IsRead INTEGER DEFAULT 0", conn)) cmd.ExecuteNonQuery(); }

                // Stamps migration
                var stampCols = GetTableColumns(conn, "Stamps");
                // Old stamps get revision 1 and a NULL user name. GetStampsByPage then shows them
                // only when revision 1 is requested.
                if (!stampCols.Contains("Revision")) { using (var cmd = new SQLiteCommand("ALTER TABLE Stamps ADD COLUMN Revision INTEGER DEFAULT 1", conn)) cmd.ExecuteNonQuery(); }
                if (!stampCols.Contains("UserName")) { using (var cmd = new SQLiteCommand("ALTER TABLE Stamps ADD COLUMN UserName TEXT", conn)) cmd.ExecuteNonQuery(); }

                // SystemVersionのマイグレーション
                using (var cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS SystemVersion (Id INTEGER PRIMARY KEY, Version INTEGER DEFAULT 1, UpdatedAt DATETIME)", conn)) cmd.ExecuteNonQuery();
                // INSERT OR IGNORE leaves an existing row with Id 1 and its version untouched. It
                // creates the row with version 1 only when the row is missing.
                using (var cmd = new SQLiteCommand("INSERT OR IGNORE INTO SystemVersion (Id, Version, UpdatedAt) VALUES (1, 1, datetime('now'))", conn)) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The local schema has no added columns yet, so migrating it is the same IF NOT EXISTS
        /// creation as InitializeLocalDatabase.
        /// </summary>
        private void MigrateLocalDatabase()
        {
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                var sql = @"
                    CREATE TABLE IF NOT EXISTS UserPresence (UserId INTEGER PRIMARY KEY, ProjectId INTEGER, LastActiveAt DATETIME);
                    CREATE TABLE IF NOT EXISTS CustomStamps (UserId INTEGER, SlotIndex INTEGER, Name TEXT, ImagePath TEXT, CreatedAt DATETIME, PRIMARY KEY (UserId, SlotIndex));
                ";
                using (var cmd = new SQLiteCommand(sql, conn)) { cmd.ExecuteNonQuery(); }
            }
        }

        private List<string> GetTableColumns(SQLiteConnection conn, string tableName)
        {
            var columns = new List<string>();
            using (var cmd = new SQLiteCommand($"PRAGMA table_info({tableName})", conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read()) columns.Add(reader["name"].ToString());
            }
            return columns;
        }

        #region Users

        /// <summary>
        /// Reads every user with SELECT *, so the BacklogUserId column must exist, which Initialize
        /// ensures. A NULL column comes back as DBNull, whose ToString gives an empty string, so a
        /// missing Email or BacklogUserId appears as "" rather than null. Password holds the stored
        /// PBKDF2 string.
        /// </summary>
        public List<User> GetUsers()
        {
            var users = new List<User>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Users";
                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        users.Add(new User
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Name = reader["Name"]?.ToString(),
                            Role = reader["Role"]?.ToString(),
                            Email = reader["Email"]?.ToString(),
                            LoginId = reader["LoginId"]?.ToString(),
                            Password = reader["Password"]?.ToString(),
                            BacklogUserId = reader["BacklogUserId"]?.ToString()
                        });
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// The identifier is matched against both LoginId and Email, so more than one row can come
        /// back. Rows are tried in the order returned, and the first one whose stored hash verifies
        /// against the given password is returned. Null means either no row matched or no password
        /// verified, so a caller cannot tell an unknown identifier from a wrong password.
        /// </summary>
        public User Login(string loginId, string password)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Users WHERE (LoginId = @id OR Email = @id)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", loginId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!VerifyPassword(password, reader["Password"]?.ToString())) continue;
                            return new User
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                Name = reader["Name"]?.ToString(),
                                Role = reader["Role"]?.ToString(),
                                Email = reader["Email"]?.ToString(),
                                LoginId = reader["LoginId"]?.ToString(),
                                Password = reader["Password"]?.ToString(),
                                BacklogUserId = reader["BacklogUserId"]?.ToString()
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The loginId argument is kept only when it is exactly 'admin'; any other value is
        /// replaced by the next PR number. That number comes from the greatest LoginId starting
        /// with PR in text order: the digits after PR are parsed, one is added, and the result is
        /// formatted with at least three digits. For example, a last id of PR007 gives PR008, while
        /// no PR ids or unparsable digits give PR001. The password is hashed before it is stored.
        /// </summary>
        public void AddUser(string loginId, string name, string role, string password, string email)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                
                string finalLoginId = loginId;
                if (finalLoginId != "admin")
                {
                    var maxIdSql = "SELECT LoginId FROM Users WHERE LoginId LIKE 'PR%' ORDER BY LoginId DESC LIMIT 1";
                    using (var cmd = new SQLiteCommand(maxIdSql, conn))
                    {
                        string lastId = cmd.ExecuteScalar()?.ToString();
                        int nextNum = 1;
                        if (!string.IsNullOrEmpty(lastId) && lastId.StartsWith("PR"))
                        {
                            if (int.TryParse(lastId.Substring(2), out int lastNum))
                            {
                                nextNum = lastNum + 1;
                            }
                        }
                        finalLoginId = $"PR{nextNum:D3}";
                    }
                }

                var sql = "INSERT INTO Users (LoginId, Name, Role, Password, Email) VALUES (@lid, @name, @role, @pw, @email)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@lid", finalLoginId);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@role", role);
                    cmd.Parameters.AddWithValue("@pw", HashPassword(password));
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Stores a fresh salted hash. Each call generates a new salt, so the same password stored
        /// twice gives two different strings. HashPlainPasswords reuses this method to convert old
        /// values.
        /// </summary>
        public void UpdateUserPassword(int id, string newPassword)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Users SET Password = @pw WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@pw", HashPassword(newPassword));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        // パスワードはソルト付き PBKDF2 (SHA-256) のハッシュとして保存する
        private const int PasswordIterations = 10000;

        /// <summary>
        /// Derives a 32-byte key from the password with a random 16-byte salt, then stores
        /// 'PBKDF2$' + Base64(salt) + '$' + Base64(key). A null password is treated as an empty
        /// one. The iteration count is not written into the string, so VerifyPassword must use the
        /// same PasswordIterations. Changing that constant would make every stored hash fail to
        /// verify.
        /// </summary>
        private static string HashPassword(string password)
        {
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", 16, PasswordIterations, HashAlgorithmName.SHA256))
            {
                return "PBKDF2$" + Convert.ToBase64String(kdf.Salt) + "$" + Convert.ToBase64String(kdf.GetBytes(32));
            }
        }

        /// <summary>
        /// Splits the stored string on '$', a character Base64 never produces, so a valid value has
        /// exactly three parts and starts with the 'PBKDF2' tag. Anything else, including NULL, an
        /// empty string or an unhashed password, returns false. Otherwise it re-derives a key with
        /// the stored salt, requesting as many bytes as the stored key has, and compares the two
        /// byte by byte with SequenceEqual.
        /// </summary>
        private static bool VerifyPassword(string password, string stored)
        {
            var parts = (stored ?? "").Split('$');
            if (parts.Length != 3 || parts[0] != "PBKDF2") return false;
            using (var kdf = new Rfc2898DeriveBytes(password ?? "", Convert.FromBase64String(parts[1]), PasswordIterations, HashAlgorithmName.SHA256))
            {
                byte[] expected = Convert.FromBase64String(parts[2]);
                return kdf.GetBytes(expected.Length).SequenceEqual(expected);
            }
        }

        // 平文のまま保存されているパスワード (初期ユーザーや旧DBのもの) をハッシュに置き換える
        private void HashPlainPasswords()
        {
            // Collects every Id and password that does not start with 'PBKDF2$' into a dictionary
            // first, closing the reader and its connection. Only then does it rewrite each one
            // through UpdateUserPassword, which uses its own connection. NULL passwords are left
            // alone. On a file where every value is already hashed, this finds nothing and writes
            // nothing.
            var plain = new Dictionary<int, string>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("SELECT Id, Password FROM Users WHERE Password IS NOT NULL AND Password NOT LIKE 'PBKDF2$%'", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) plain[Convert.ToInt32(reader["Id"])] = reader["Password"].ToString();
                }
            }
            foreach (var user in plain) UpdateUserPassword(user.Key, user.Value);
        }

        /// <summary>
        /// Overwrites name, role, email and BacklogUserId together. LoginId and Password are not
        /// touched; password changes go through UpdateUserPassword.
        /// </summary>
        public void UpdateUser(int id, string name, string role, string email, string backlogUserId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Users SET Name = @name, Role = @role, Email = @email, BacklogUserId = @backlogId WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@role", role);
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.Parameters.AddWithValue("@backlogId", backlogUserId);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Removes only the user row. Comments, notifications and achievement progress that refer
        /// to the Id remain. GetCommentsJson and GetUnreadNotifications use inner joins on Users,
        /// so such rows no longer appear there.
        /// </summary>
        public void DeleteUser(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "DELETE FROM Users WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion
        #region Projects

        /// <summary>
        /// Returns all projects, newest CreatedAt first. CaseId and ApproverId become null when the
        /// column is NULL, CurrentRevision falls back to 1, and PageCount falls back to 0.
        /// CreatedAt is read without a NULL check; CreateProject always fills it.
        /// </summary>
        public List<Project> GetProjects()
        {
            var projects = new List<Project>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = $"SELECT * FROM Projects ORDER BY CreatedAt DESC";
                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        projects.Add(new Project
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            CaseId = reader["CaseId"] != DBNull.Value ? Convert.ToInt32(reader["CaseId"]) : (int?)null,
                            Name = reader["Name"].ToString(),
                            FilePath = reader["FilePath"].ToString(),
                            ClientName = reader["ClientName"]?.ToString() ?? "",
                            Deadline = reader["Deadline"]?.ToString() ?? "",
                            ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未着手",
                            ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                            ApproverId = reader["ApproverId"] != DBNull.Value ? Convert.ToInt32(reader["ApproverId"]) : (int?)null,
                            Remarks = reader["Remarks"]?.ToString() ?? "",
                            CurrentRevision = reader["CurrentRevision"] == DBNull.Value ? 1 : Convert.ToInt32(reader["CurrentRevision"]),
                            BacklogIssueKey = reader["BacklogIssueKey"]?.ToString() ?? "",
                            PageCount = reader["PageCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PageCount"]),
                            CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                        });
                    }
                }
            }
            return projects;
        }

        // 1件取得
        public Project GetProject(int id)
        {
            // Uses the same mapping as GetProjects for a single Id. Returns null when no row has
            // that Id.
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Projects WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new Project
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                CaseId = reader["CaseId"] != DBNull.Value ? Convert.ToInt32(reader["CaseId"]) : (int?)null,
                                Name = reader["Name"].ToString(),
                                FilePath = reader["FilePath"].ToString(),
                                ClientName = reader["ClientName"]?.ToString() ?? "",
                                Deadline = reader["Deadline"]?.ToString() ?? "",
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未着手",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                ApproverId = reader["ApproverId"] != DBNull.Value ? Convert.ToInt32(reader["ApproverId"]) : (int?)null,
                                Remarks = reader["Remarks"]?.ToString() ?? "",
                                CurrentRevision = reader["CurrentRevision"] == DBNull.Value ? 1 : Convert.ToInt32(reader["CurrentRevision"]),
                                BacklogIssueKey = reader["BacklogIssueKey"]?.ToString() ?? "",
                                PageCount = reader["PageCount"] == DBNull.Value ? 0 : Convert.ToInt32(reader["PageCount"]),
                                CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                            };
                        }
                    }
                }
            }
            return null;
        }
        #endregion
        #region Cases

        /// <summary>
        /// Lists all cases, newest first. No fallback text is applied, so NULL columns read as
        /// empty strings.
        /// </summary>
        public List<Case> GetCases()
        {
            var list = new List<Case>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Cases ORDER BY CreatedAt DESC";
                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add(new Case
                        {
                            Id = Convert.ToInt32(reader["Id"]),
                            Name = reader["Name"]?.ToString(),
                            ClientName = reader["ClientName"]?.ToString(),
                            Deadline = reader["Deadline"]?.ToString(),
                            Status = reader["Status"]?.ToString(),
                            BacklogIssueKey = reader["BacklogIssueKey"]?.ToString(),
                            Remarks = reader["Remarks"]?.ToString(),
                            CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                        });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when no case has the Id.
        /// </summary>
        public Case GetCase(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Cases WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                        if (reader.Read())
                            return new Case
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                Name = reader["Name"]?.ToString(),
                                ClientName = reader["ClientName"]?.ToString(),
                                Deadline = reader["Deadline"]?.ToString(),
                                Status = reader["Status"]?.ToString(),
                                BacklogIssueKey = reader["BacklogIssueKey"]?.ToString(),
                                Remarks = reader["Remarks"]?.ToString(),
                                CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                            };
                }
            }
            return null;
        }

        /// <summary>
        /// Status is left to its column default '未完了'. The new Id comes from LastInsertRowId, read
        /// on the same connection right after the insert, so it belongs to this row.
        /// </summary>
        public int CreateCase(string name, string client, string deadline, string remarks, string backlogKey)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql =
                    "INSERT INTO Cases (Name, ClientName, Deadline, Remarks, BacklogIssueKey, CreatedAt) VALUES (@name, @client, @deadline, @remarks, @key, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@client", client);
                    cmd.Parameters.AddWithValue("@deadline", deadline);
                    cmd.Parameters.AddWithValue("@remarks", remarks);
                    cmd.Parameters.AddWithValue("@key", backlogKey);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                    return (int)conn.LastInsertRowId;
                }
            }
        }

        /// <summary>
        /// Overwrites every editable field including Status. BacklogIssueKey and CreatedAt stay as
        /// they were.
        /// </summary>
        public void UpdateCase(int id, string name, string client, string deadline, string remarks, string status)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql =
                    "UPDATE Cases SET Name = @name, ClientName = @client, Deadline = @deadline, Remarks = @remarks, Status = @status WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@client", client);
                    cmd.Parameters.AddWithValue("@deadline", deadline);
                    cmd.Parameters.AddWithValue("@remarks", remarks);
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Changes only Status, leaving name, client, deadline and remarks as stored.
        /// </summary>
        public void UpdateCaseStatus(int id, string status)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Cases SET Status = @status WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// First detaches the case's projects by setting their CaseId to NULL, so the projects
        /// survive and GetProjectsByCaseId stops finding them. Then the case row is deleted.
        /// </summary>
        public void DeleteCase(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // 所属プロジェクトの構成解除
                var unsetSql = "UPDATE Projects SET CaseId = NULL WHERE CaseId = @id";
                using (var cmd = new SQLiteCommand(unsetSql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                var delSql = "DELETE FROM Cases WHERE Id = @id";
                using (var cmd = new SQLiteCommand(delSql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Lists a case's projects, oldest first. CaseId is converted without a NULL check, since
        /// the WHERE clause only matches rows where it equals caseId. Only the mapped fields are
        /// filled; ApproverId, Remarks, CurrentRevision and BacklogIssueKey are not set here.
        /// </summary>
        public List<Project> GetProjectsByCaseId(int caseId)
        {
            var list = new List<Project>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Projects WHERE CaseId = @cid ORDER BY CreatedAt ASC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@cid", caseId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Project
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                CaseId = Convert.ToInt32(reader["CaseId"]),
                                Name = reader["Name"].ToString(),
                                FilePath = reader["FilePath"].ToString(),
                                ClientName = reader["ClientName"]?.ToString() ?? "",
                                Deadline = reader["Deadline"]?.ToString() ?? "",
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未着手",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                PageCount = reader["PageCount"] == DBNull.Value
                                    ? 0
                                    : Convert.ToInt32(reader["PageCount"]),
                                CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                            });
                        }
                    }
                }
            }

            return list;
        }

        #endregion

        /// <summary>
        /// Returns one project's archived revisions, highest Revision first and newest first within
        /// a revision. The current revision is not in this table; it lives on the Projects row
        /// until UpdateProjectRevision archives it. CreatedAt is assigned only when it is not NULL.
        /// </summary>
        public List<ProjectHistory> GetProjectHistory(int projectId)
        {
            var history = new List<ProjectHistory>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM ProjectHistory WHERE ProjectId = @pid ORDER BY Revision DESC, CreatedAt DESC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var h = new ProjectHistory
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                Revision = Convert.ToInt32(reader["Revision"]),
                                FilePath = reader["FilePath"].ToString()
                            };
                            if (reader["CreatedAt"] != DBNull.Value)
                            {
                                h.CreatedAt = Convert.ToDateTime(reader["CreatedAt"]);
                            }

                            history.Add(h);
                        }
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Resolves the file of one revision of a project in up to three lookups. It first reads
        /// CurrentRevision, which stays 0 when the project is missing. If revision is -1 or equals
        /// that number, the Projects row's FilePath is returned. Otherwise ProjectHistory is
        /// searched for that exact revision. If that fails, the Projects row is tried again with
        /// CurrentRevision = revision. For example, with current revision 3 and history rows 1 and
        /// 2: asking for 2 returns the history path, 3 or -1 returns the Projects path, and 5
        /// returns null.
        /// </summary>
        public string GetProjectFilePath(int projectId, int revision)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                // 現在のリビジョンを取得
                int maxRev = 0;
                using (var cmd = new SQLiteCommand("SELECT CurrentRevision FROM Projects WHERE Id = @pid", conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    var result = cmd.ExecuteScalar();
                    if (result != null)
                        maxRev = Convert.ToInt32(result);
                }

                // 指定リビジョンが現在のリビジョンの場合は Projects から取得
                if (revision == -1 || revision == maxRev)
                {
                    var sql = "SELECT FilePath FROM Projects WHERE Id = @pid";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@pid", projectId);
                        var result = cmd.ExecuteScalar();
                        return result != null ? result.ToString() : null;
                    }
                }

                // それ以外は ProjectHistory から取得
                var histSql = "SELECT FilePath FROM ProjectHistory WHERE ProjectId = @pid AND Revision = @rev";
                using (var cmd = new SQLiteCommand(histSql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@rev", revision);
                    var result = cmd.ExecuteScalar();
                    if (result != null)
                        return result.ToString();
                }

                // 履歴にない場合（まだ保存されていないなど）は Projects から試す
                var fallbackSql = "SELECT FilePath FROM Projects WHERE Id = @pid AND CurrentRevision = @rev";
                using (var cmd = new SQLiteCommand(fallbackSql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@rev", revision);
                    var result = cmd.ExecuteScalar();
                    return result != null ? result.ToString() : null;
                }
            }
        }

        /// <summary>
        /// Inserts the project with review status '未着手' and approval status '未承認' and returns its
        /// Id in Value. CurrentRevision and PageCount take the column defaults 1 and 0. With a
        /// creatorId it records PROJECT_LEAD and, depending on the local hour, NIGHT_OWL or
        /// MORNING_GLORY. Without one the creator column is NULL and no achievement is touched.
        /// SystemVersion is bumped after the insert.
        /// </summary>
        public AchievementResult<int> CreateProject(string name, string filePath, string clientName, string deadline, string remarks = "", int? creatorId = null, int? caseId = null)
        {
            var res = new AchievementResult<int> { NewAchievements = new List<AchievementMaster>() };
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql =
                    "INSERT INTO Projects (Name, FilePath, ClientName, Deadline, ReviewStatus, ApprovalStatus, Remarks, CreatorId, CaseId, CreatedAt) VALUES (@name, @path, @client, @deadline, '未着手', '未承認', @remarks, @cid, @caseId, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@path", filePath);
                    cmd.Parameters.AddWithValue("@client", clientName);
                    cmd.Parameters.AddWithValue("@deadline", deadline);
                    cmd.Parameters.AddWithValue("@remarks", remarks);
                    cmd.Parameters.AddWithValue("@cid", (object)creatorId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@caseId", (object)caseId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                    res.Value = (int)conn.LastInsertRowId;
                    
                    if (creatorId.HasValue)
                    {
                        res.NewAchievements.AddRange(UpdateAchievementProgress(creatorId.Value, "PROJECT_LEAD"));
                        if (IsNightTime()) res.NewAchievements.AddRange(UpdateAchievementProgress(creatorId.Value, "NIGHT_OWL"));
                        if (IsMorningTime()) res.NewAchievements.AddRange(UpdateAchievementProgress(creatorId.Value, "MORNING_GLORY"));
                    }
                }

                UpdateSystemVersion();
            }
            return res;
        }

        /// <summary>
        /// Changes only Remarks, then bumps SystemVersion so that a later GetSystemVersion call
        /// returns a higher number.
        /// </summary>
        public void UpdateProjectRemarks(int projectId, string remarks)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET Remarks = @remarks WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@remarks", remarks);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }

                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Changes only the project's ReviewStatus; its annotations keep their own review statuses.
        /// </summary>
        public void UpdateProjectReviewStatus(int projectId, string status)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET ReviewStatus = @status WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }

                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Sets the project's approval status and approver; a null approverId stores NULL. Only the
        /// status '承認済み' also marks every annotation of the project as approved. With an approver
        /// it then records PROJECT_COMPLETE, plus ONE_SHOT_MASTER when the project is still on
        /// revision 1. NIGHT_OWL is checked for any status. Value is always true, and the version
        /// is bumped after the connection closes.
        /// </summary>
        public AchievementResult<bool> UpdateProjectStatus(int projectId, string status, int? approverId)
        {
            var res = new AchievementResult<bool> { Value = true, NewAchievements = new List<AchievementMaster>() };
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET ApprovalStatus = @status, ApproverId = @approverId WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@approverId", (object)approverId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }

                if (status == "承認済み")
                {
                    var annoSql = "UPDATE Annotations SET ApprovalStatus = '承認済み' WHERE ProjectId = @pid";
                    using (var cmd = new SQLiteCommand(annoSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@pid", projectId);
                        cmd.ExecuteNonQuery();
                    }

                    // アチーブメント
                    if (approverId.HasValue)
                    {
                        res.NewAchievements.AddRange(UpdateAchievementProgress(approverId.Value, "PROJECT_COMPLETE"));
                        
                        // GetProjectCurrentRevision returns 0 for a missing row or a NULL column,
                        // and 0 never counts as a first-revision approval.
                        int rev = GetProjectCurrentRevision(projectId);
                        if (rev == 1) res.NewAchievements.AddRange(UpdateAchievementProgress(approverId.Value, "ONE_SHOT_MASTER"));
                    }
                }
            }
            
            if (IsNightTime() && approverId.HasValue) res.NewAchievements.AddRange(UpdateAchievementProgress(approverId.Value, "NIGHT_OWL"));

            UpdateSystemVersion();
            return res;
        }

        /// <summary>
        /// Returns CurrentRevision, or 0 when the project does not exist or the column is NULL.
        /// </summary>
        private int GetProjectCurrentRevision(int projectId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT CurrentRevision FROM Projects WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", projectId);
                    var res = cmd.ExecuteScalar();
                    return (res != null && res != DBNull.Value) ? Convert.ToInt32(res) : 0;
                }
            }
        }

        /// <summary>
        /// Rewrites name, client, deadline, remarks and CaseId together. Passing caseId as null,
        /// which is the default, detaches the project from its case. A caller that wants to keep
        /// the case must pass its Id.
        /// </summary>
        public void UpdateProjectDetails(int projectId, string name, string client, string deadline, string remarks, int? caseId = null)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql =
                    "UPDATE Projects SET Name = @name, ClientName = @client, Deadline = @deadline, Remarks = @remarks, CaseId = @caseId WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@client", client);
                    cmd.Parameters.AddWithValue("@deadline", deadline);
                    cmd.Parameters.AddWithValue("@remarks", remarks);
                    cmd.Parameters.AddWithValue("@caseId", (object)caseId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }

                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Changes only the current FilePath; the old path is not archived. UpdateProjectRevision
        /// is the call that records history.
        /// </summary>
        public void UpdateProjectPath(int id, string filePath)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET FilePath = @path WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@path", filePath);
                    cmd.ExecuteNonQuery();
                }

                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Stores the page count; a NULL count reads back as 0 in GetProjects.
        /// </summary>
        public void UpdateProjectPageCount(int id, int pageCount)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET PageCount = @pageCount WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@pageCount", pageCount);
                    cmd.ExecuteNonQuery();
                }

                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Moves a project to a new revision in three steps. It reads the current revision and
        /// path, archives them as a ProjectHistory row, then points the Projects row at
        /// nextRevision and nextFilePath, resetting review to '未着手' and approval to '未承認'. For
        /// example, a project on revision 2 with file A, called with 3 and file B, gains history
        /// row (2, A) and becomes revision 3 on B. nextRevision is stored as given. If the project
        /// is not found, the defaults 1 and an empty path are archived.
        /// </summary>
        public void UpdateProjectRevision(int id, int nextRevision, string nextFilePath)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                // 1. 現在のリビジョンを取得（履歴保存用）
                var sqlCurrent = "SELECT CurrentRevision, FilePath FROM Projects WHERE Id = @id";
                int currentRev = 1;
                string currentPath = "";
                using (var cmd = new SQLiteCommand(sqlCurrent, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            currentRev = Convert.ToInt32(reader["CurrentRevision"]);
                            currentPath = reader["FilePath"].ToString();
                        }
                    }
                }

                // 2. 現在のバージョンを履歴に保存
                var sqlHist =
                    "INSERT INTO ProjectHistory (ProjectId, Revision, FilePath, CreatedAt) VALUES (@pid, @rev, @path, @now)";
                // Archiving has to come before step 3, which overwrites CurrentRevision and
                // FilePath. GetProjectFilePath and RevertProjectRevision find older revisions only
                // through these history rows.
                using (var cmd = new SQLiteCommand(sqlHist, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", id);
                    cmd.Parameters.AddWithValue("@rev", currentRev);
                    cmd.Parameters.AddWithValue("@path", currentPath);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }

                // 3. プロジェクトを新リビジョンに更新
                var sqlUpdate =
                    "UPDATE Projects SET CurrentRevision = @rev, FilePath = @path, ReviewStatus = @revStatus, ApprovalStatus = @appStatus WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sqlUpdate, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@rev", nextRevision);
                    cmd.Parameters.AddWithValue("@path", nextFilePath);
                    cmd.Parameters.AddWithValue("@revStatus", "未着手");
                    cmd.Parameters.AddWithValue("@appStatus", "未承認");
                    cmd.ExecuteNonQuery();
                }
                
                UpdateSystemVersion();
            }
        }

        public int CreateAnnotation(int projectId, int page, double x, double y, double w, double h,
            string reviewStatus, int? revision = 1)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    INSERT INTO Annotations (ProjectId, PageNumber, X, Y, Width, Height, ReviewStatus, ApprovalStatus, Revision)
                    VALUES (@pid, @page, @x, @y, @w, @h, @rev, '未承認', @revision)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@page", page);
                    cmd.Parameters.AddWithValue("@x", x);
                    cmd.Parameters.AddWithValue("@y", y);
                    cmd.Parameters.AddWithValue("@w", w);
                    cmd.Parameters.AddWithValue("@h", h);
                    cmd.Parameters.AddWithValue("@rev", reviewStatus);
                    cmd.Parameters.AddWithValue("@revision", revision ?? 1);
                    cmd.ExecuteNonQuery();
                    var id = (int)conn.LastInsertRowId;
                    
                    UpdateSystemVersion();
                    return id;
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown Id. Revision is converted without a NULL check; migrated
        /// rows received 1 from the column default.
        /// </summary>
        public Annotation GetAnnotation(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Annotations WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return new Annotation
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Width = Convert.ToDouble(reader["Width"]),
                                Height = Convert.ToDouble(reader["Height"]),
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                Revision = Convert.ToInt32(reader["Revision"])
                            };
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Reads annotations of all projects, filtered to one revision number when revision has a
        /// value. The WHERE clause and its parameter are added under the same condition, so the SQL
        /// and its parameters always match.
        /// </summary>
        public List<Annotation> GetAllProjectAnnotationsList(int? revision = null)
        {
            var list = new List<Annotation>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Annotations";
                if (revision.HasValue) sql += " WHERE Revision = @rev";
                
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    if (revision.HasValue) cmd.Parameters.AddWithValue("@rev", revision.Value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Annotation
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Width = Convert.ToDouble(reader["Width"]),
                                Height = Convert.ToDouble(reader["Height"]),
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                Revision = Convert.ToInt32(reader["Revision"])
                            });
                        }
                    }
                }
            }
            return list;
        }

        // プロジェクトの全アノテーションをリストで返す
        public List<Annotation> GetAnnotationsByProjectId(int projectId)
        {
            // Rows come newest revision first and then by Id, so annotations within a revision
            // keep the order in which they were created.
            var list = new List<Annotation>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Annotations WHERE ProjectId = @pid ORDER BY Revision DESC, Id ASC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Annotation
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Width = Convert.ToDouble(reader["Width"]),
                                Height = Convert.ToDouble(reader["Height"]),
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                Revision = Convert.ToInt32(reader["Revision"])
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Removes a project and its data. The project row goes first, then one batch deletes the
        /// comments on its annotations, its history and its stamps, and finally the annotations
        /// themselves are deleted. Comments must go before annotations, because their DELETE finds
        /// annotation Ids through a subquery on Annotations. Notifications about the project
        /// remain, and GetUnreadNotifications, which joins Projects, no longer returns them.
        /// </summary>
        public void DeleteProject(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "DELETE FROM Projects WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                // 指摘のコメント、履歴、スタンプも削除
                var relatedSql = "DELETE FROM Comments WHERE AnnotationId IN (SELECT Id FROM Annotations WHERE ProjectId = @id); DELETE FROM ProjectHistory WHERE ProjectId = @id; DELETE FROM Stamps WHERE ProjectId = @id";
                using (var cmd = new SQLiteCommand(relatedSql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }

                var annoSql = "DELETE FROM Annotations WHERE ProjectId = @id";
                using (var cmd = new SQLiteCommand(annoSql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                
                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Moves or resizes an annotation; its statuses and revision are untouched.
        /// </summary>
        public void UpdateAnnotation(int id, double x, double y, double w, double h)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Annotations SET X=@x, Y=@y, Width=@w, Height=@h WHERE Id=@id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@x", x);
                    cmd.Parameters.AddWithValue("@y", y);
                    cmd.Parameters.AddWithValue("@w", w);
                    cmd.Parameters.AddWithValue("@h", h);
                    cmd.ExecuteNonQuery();
                }
                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Stores the comment and bumps the version, then runs the achievement checks after the
        /// connection has closed, so the counts read by the helpers already include this comment.
        /// Value is always true. Every check goes through UpdateAchievementProgress, which returns
        /// an achievement only on the call that unlocks it, so the result lists just the new ones.
        /// </summary>
        public AchievementResult<bool> AddComment(int annotationId, int userId, string content, string category = "回答用",
            string imagePath = null)
        {
            var res = new AchievementResult<bool> { Value = true, NewAchievements = new List<AchievementMaster>() };
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "INSERT INTO Comments (AnnotationId, UserId, Content, Category, ImagePath, CreatedAt) VALUES (@aid, @uid, @content, @cat, @img, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@aid", annotationId);
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@content", content);
                    cmd.Parameters.AddWithValue("@cat", category);
                    cmd.Parameters.AddWithValue("@img", (object)imagePath ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
                UpdateSystemVersion();
            }

            // --- アチーブメント処理 ---
            res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "COMMENT_FIRST"));
            // COMMENT_FIRST and COMMENT_POWER each add one per comment, unlocking at 1 and 10.
            res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "COMMENT_POWER"));

            // FEATHER_SPEED counts a comment on an annotation where this user received a mention
            // within the last hour.
            if (CheckIfMentionRepliedFast(userId, annotationId)) 
                res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "FEATHER_SPEED"));
            
            // NETWORKER and SOCIAL_BUTTERFLY use the number of distinct users this user has
            // mentioned. NETWORKER stores that number in set-value mode, keeping the larger of the
            // old and new value, so repeating a mention does not inflate it. SOCIAL_BUTTERFLY adds
            // one whenever the count is at least 3, and with its target of 1 it unlocks on the
            // first such comment.
            int uniqueMentions = GetUniqueMentionCount(userId);
            if (uniqueMentions > 0) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "NETWORKER", uniqueMentions, true));
            
            // SUPPORT_PRO adds one when the annotation's project was created by someone else. A
            // project with a NULL CreatorId does not count.
            if (IsAnnotationCreatedByOther(userId, annotationId)) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "SUPPORT_PRO"));
            if (IsNightTime()) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "NIGHT_OWL"));
            if (IsMorningTime()) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "MORNING_GLORY"));
            // DILIGENT_WORKER needs the user's five most recent comment dates to fall on
            // consecutive calendar days. Its target is 1, so it unlocks the first time this holds.
            if (CheckConsecutiveWorkDays(userId, 5)) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "DILIGENT_WORKER"));
            if (uniqueMentions >= 3) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "SOCIAL_BUTTERFLY"));
            // Length thresholds: 100 or more characters adds to WORD_SMITH, and 1 to 10 characters
            // adds to PRECISION_STRIKE. A length of 11 to 99 adds to neither.
            if (content.Length >= 100) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "WORD_SMITH"));
            if (content.Length > 0 && content.Length <= 10) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "PRECISION_STRIKE"));
            // Any non-empty imagePath counts toward STAMP_COLLECTOR, which unlocks at 5.
            if (!string.IsNullOrEmpty(imagePath)) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "STAMP_COLLECTOR"));

            // MARATHON_RUNNER and EAGLE_EYE use set-value mode with running totals. The first is
            // this user's comment count in the annotation's project; the second is the number of
            // distinct annotations this user has commented on. For example, a 20th comment in one
            // project sets MARATHON_RUNNER to 20 and unlocks it. A count of 0 skips the update.
            int projectCommentCount = GetProjectCommentCount(userId, GetProjectIdFromAnnotation(annotationId));
            if (projectCommentCount > 0) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "MARATHON_RUNNER", projectCommentCount, true));

            int totalUniqueAnno = GetTotalAnnotationCount(userId);
            if (totalUniqueAnno > 0) res.NewAchievements.AddRange(UpdateAchievementProgress(userId, "EAGLE_EYE", totalUniqueAnno, true));

            return res;
        }

        /// <summary>
        /// Finds the latest 'mention' notification sent to this user for this annotation. Returns
        /// true when it is at most one hour old by the local clock. For example, a mention at 10:00
        /// and a comment at 10:45 gives 0.75 hours, so true; a comment at 11:01 gives false. With
        /// no matching mention the result is false.
        /// </summary>
        private bool CheckIfMentionRepliedFast(int userId, int annotationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // 自分が「返信先」として記録されている最新のメンションを探す
                var sql = @"
                    SELECT CreatedAt FROM Notifications 
                    WHERE TargetUserId = @uid AND AnnotationId = @aid AND Type = 'mention'
                    ORDER BY CreatedAt DESC LIMIT 1";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@aid", annotationId);
                    var res = cmd.ExecuteScalar();
                    if (res != null && res != DBNull.Value)
                    {
                        DateTime mentionTime = Convert.ToDateTime(res);
                        TimeSpan diff = DateTime.Now - mentionTime;
                        return diff.TotalHours <= 1;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts distinct recipients of 'mention' notifications sent by this user, so mentioning
        /// the same person twice counts once.
        /// </summary>
        private int GetUniqueMentionCount(int userId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT COUNT(DISTINCT TargetUserId) FROM Notifications WHERE FromUserId = @uid AND Type = 'mention'";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Joins the annotation to its project and compares the project's CreatorId with userId.
        /// Returns true only when a creator is recorded and differs from userId. A missing
        /// annotation or a NULL creator gives false.
        /// </summary>
        private bool IsAnnotationCreatedByOther(int userId, int annotationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT p.CreatorId FROM Annotations a JOIN Projects p ON a.ProjectId = p.Id WHERE a.Id = @aid";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@aid", annotationId);
                    var res = cmd.ExecuteScalar();
                    if (res != null && res != DBNull.Value)
                    {
                        return Convert.ToInt32(res) != userId;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the key has no row; a stored NULL value reads back as an empty string.
        /// </summary>
        public string GetSetting(string key)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT Value FROM SystemSettings WHERE Key = @key";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    object result = cmd.ExecuteScalar();
                    return result != null ? result.ToString() : null;
                }
            }
        }

        /// <summary>
        /// Key is the primary key, so INSERT OR REPLACE overwrites an existing value instead of
        /// adding a second row.
        /// </summary>
        public void SaveSetting(string key, string value)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "INSERT OR REPLACE INTO SystemSettings (Key, Value) VALUES (@key, @val)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@val", value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses only the local hour. Hours 17 through 23 and 0 through 2 count as night, so 02:59
        /// is night and 03:00 is not.
        /// </summary>
        private bool IsNightTime()
        {
            int hour = DateTime.Now.Hour;
            // 17:00 - 03:00
            return (hour >= 17 || hour < 3);
        }

        /// <summary>
        /// Hours 6, 7 and 8 count, so 08:59 is morning and 09:00 is not.
        /// </summary>
        private bool IsMorningTime()
        {
            int hour = DateTime.Now.Hour;
            // 06:00 - 09:00
            return (hour >= 6 && hour < 9);
        }

        /// <summary>
        /// Counts this user's comments on any annotation of the given project, across all
        /// revisions.
        /// </summary>
        private int GetProjectCommentCount(int userId, int projectId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT COUNT(*) FROM Comments c JOIN Annotations a ON c.AnnotationId = a.Id WHERE c.UserId = @uid AND a.ProjectId = @pid";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Returns 0 when the annotation does not exist, because ExecuteScalar yields null when
        /// there is no row.
        /// </summary>
        public int GetProjectIdFromAnnotation(int annotationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT ProjectId FROM Annotations WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", annotationId);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
            }
        }

        /// <summary>
        /// Counts distinct annotations the user has commented on, so several comments on one
        /// annotation count once.
        /// </summary>
        private int GetTotalAnnotationCount(int userId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT COUNT(DISTINCT AnnotationId) FROM Comments WHERE UserId = @uid";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Takes up to target distinct comment dates, newest first, using SQLite's date() on the
        /// stored CreatedAt. It then requires each neighbouring pair to be exactly one day apart.
        /// With target 5, dates on the 12th, 11th, 10th, 9th and 8th pass. A gap such as 12th then
        /// 10th fails, and so do fewer than five dates. The newest date does not have to be today.
        /// </summary>
        private bool CheckConsecutiveWorkDays(int userId, int target)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT DISTINCT date(CreatedAt) as WorkDate FROM Comments WHERE UserId = @uid ORDER BY WorkDate DESC LIMIT @limit";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@limit", target);
                    var workDates = new List<DateTime>();
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) workDates.Add(DateTime.Parse(reader["WorkDate"].ToString()));
                    }
                    if (workDates.Count < target) return false;
                    for (int i = 0; i < target - 1; i++) if ((workDates[i] - workDates[i + 1]).TotalDays != 1) return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Finds the annotation's project and page, then counts annotations on that page, across
        /// all revisions, whose ReviewStatus is not '確認済み'. Returns true when none remain. Rows
        /// with a NULL ReviewStatus are not counted, because a comparison with NULL is never true
        /// in SQL. An unknown annotation leaves project 0 and returns false.
        /// </summary>
        private bool IsPageCleared(int annotationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT ProjectId, PageNumber FROM Annotations WHERE Id = @id";
                int pid = 0, page = 0;
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", annotationId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read()) {
                            pid = Convert.ToInt32(reader["ProjectId"] != DBNull.Value ? reader["ProjectId"] : 0);
                            page = Convert.ToInt32(reader["PageNumber"] != DBNull.Value ? reader["PageNumber"] : 0);
                        }
                    }
                }
                if (pid == 0) return false;

                var checkSql = "SELECT COUNT(*) FROM Annotations WHERE ProjectId = @pid AND PageNumber = @page AND ReviewStatus != '確認済み'";
                using (var cmd = new SQLiteCommand(checkSql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", pid);
                    cmd.Parameters.AddWithValue("@page", page);
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
                }
            }
        }

        /// <summary>
        /// Stores an unread notification, and annotationId may be null. Rows of type 'mention' are
        /// what the mention-based achievement checks read.
        /// </summary>
        public void CreateNotification(int targetUserId, int fromUserId, int projectId, int? annotationId, string message, string type)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    INSERT INTO Notifications (TargetUserId, FromUserId, ProjectId, AnnotationId, Message, Type, IsRead, CreatedAt)
                    VALUES (@tuid, @fuid, @pid, @aid, @msg, @type, 0, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@tuid", targetUserId);
                    cmd.Parameters.AddWithValue("@fuid", fromUserId);
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@aid", (object)annotationId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@msg", message);
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Returns unread notifications newest first, with the sender's name and the project's name
        /// joined in. Both joins are inner, so a notification is left out when its sender or
        /// project row is missing, or when its FromUserId or ProjectId is NULL.
        /// </summary>
        public List<Notification> GetUnreadNotifications(int userId)
        {
            var list = new List<Notification>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    SELECT n.*, u.Name as FromUserName, p.Name as ProjectName
                    FROM Notifications n
                    JOIN Users u ON n.FromUserId = u.Id
                    JOIN Projects p ON n.ProjectId = p.Id
                    WHERE n.TargetUserId = @uid AND n.IsRead = 0
                    ORDER BY n.CreatedAt DESC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Notification
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                TargetUserId = Convert.ToInt32(reader["TargetUserId"]),
                                FromUserId = Convert.ToInt32(reader["FromUserId"]),
                                FromUserName = reader["FromUserName"].ToString(),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                ProjectName = reader["ProjectName"].ToString(),
                                AnnotationId =
                                    reader["AnnotationId"] != DBNull.Value
                                        ? Convert.ToInt32(reader["AnnotationId"])
                                        : (int?)null,
                                Message = reader["Message"].ToString(),
                                Type = reader["Type"].ToString(),
                                IsRead = Convert.ToInt32(reader["IsRead"]),
                                CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Marks one notification as read; an unknown Id changes nothing.
        /// </summary>
        public void MarkNotificationAsRead(int notificationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Notifications SET IsRead = 1 WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", notificationId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Marks all of a user's unread notifications in one statement. The IsRead = 0 filter
        /// limits the update to rows that actually change.
        /// </summary>
        public void MarkAllNotificationsAsRead(int userId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Notifications SET IsRead = 1 WHERE TargetUserId = @uid AND IsRead = 0";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #region Achievements

        /// <summary>
        /// Adds value to a user's progress on one achievement, or in set-value mode keeps the
        /// larger of the stored and given value. When this call reaches TargetValue it returns the
        /// master record in a one-item list. A missing progress row is first created at 0. An
        /// achievement that is already unlocked returns an empty list without any update. For
        /// example, COMMENT_POWER at 9 of 10 plus 1 becomes 10, is marked unlocked with the current
        /// time and is returned once; later calls return nothing.
        /// </summary>
        public List<AchievementMaster> UpdateAchievementProgress(int userId, string achievementKey, int value = 1, bool isSetValue = false)
        {
            var unlocked = new List<AchievementMaster>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var checkSql = "SELECT CurrentValue, IsUnlocked FROM UserAchievements WHERE UserId = @uid AND AchievementKey = @key";
                int current = 0;
                int isUnlocked = 0;
                bool exists = false;

                using (var cmd = new SQLiteCommand(checkSql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@key", achievementKey);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            current = Convert.ToInt32(reader["CurrentValue"]);
                            isUnlocked = Convert.ToInt32(reader["IsUnlocked"]);
                            exists = true;
                        }
                    }
                }

                if (!exists)
                {
                    var insertSql = "INSERT INTO UserAchievements (UserId, AchievementKey, CurrentValue, IsUnlocked) VALUES (@uid, @key, 0, 0)";
                    using (var cmd = new SQLiteCommand(insertSql, conn))
                    {
                        cmd.Parameters.AddWithValue("@uid", userId);
                        cmd.Parameters.AddWithValue("@key", achievementKey);
                        cmd.ExecuteNonQuery();
                    }
                }

                // Once unlocked, progress is frozen; this early return also keeps UnlockedAt from
                // being rewritten.
                if (isUnlocked == 1) return unlocked;

                if (isSetValue)
                {
                    current = Math.Max(current, value);
                }
                else
                {
                    current += value;
                }

                // 目標値取得
                var masterSql = "SELECT * FROM Achievements WHERE Key = @key";
                AchievementMaster master = null;
                using (var cmd = new SQLiteCommand(masterSql, conn))
                {
                    cmd.Parameters.AddWithValue("@key", achievementKey);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            master = new AchievementMaster {
                                Key = reader["Key"].ToString(),
                                Title = reader["Title"].ToString(),
                                Description = reader["Description"].ToString(),
                                Icon = reader["Icon"].ToString(),
                                TargetValue = Convert.ToInt32(reader["TargetValue"])
                            };
                        }
                    }
                }

                // An unknown key returns without saving the new value. The progress row stays as
                // it was, or at 0 if it was just created.
                if (master == null) return unlocked;

                bool newlyUnlocked = false;
                if (current >= master.TargetValue)
                {
                    isUnlocked = 1;
                    newlyUnlocked = true;
                }

                // UnlockedAt is written on every update: the current time when this call unlocks,
                // NULL otherwise. Unlocked rows never reach this point, so an existing UnlockedAt
                // is never cleared.
                string updateSql = "UPDATE UserAchievements SET CurrentValue = @val, IsUnlocked = @unlocked, UnlockedAt = @now WHERE UserId = @uid AND AchievementKey = @key";
                using (var cmd = new SQLiteCommand(updateSql, conn))
                {
                    cmd.Parameters.AddWithValue("@val", current);
                    cmd.Parameters.AddWithValue("@unlocked", isUnlocked);
                    cmd.Parameters.AddWithValue("@now", newlyUnlocked ? (object)DateTime.Now : DBNull.Value);
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@key", achievementKey);
                    cmd.ExecuteNonQuery();
                }

                if (newlyUnlocked)
                {
                    unlocked.Add(master);
                }
            }
            return unlocked;
        }

        /// <summary>
        /// Lists every defined achievement in Id order, with this user's progress attached through
        /// a LEFT JOIN. Achievements the user has never touched come back with CurrentValue 0,
        /// IsUnlocked 0 and no UnlockedAt.
        /// </summary>
        public List<UserAchievement> GetAchievements(int userId)
        {
            var list = new List<UserAchievement>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    SELECT m.*, ua.CurrentValue, ua.IsUnlocked, ua.UnlockedAt
                    FROM Achievements m
                    LEFT JOIN UserAchievements ua ON m.Key = ua.AchievementKey AND ua.UserId = @uid
                    ORDER BY m.Id ASC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new UserAchievement
                            {
                                UserId = userId,
                                AchievementKey = reader["Key"].ToString(),
                                Title = reader["Title"].ToString(),
                                Description = reader["Description"].ToString(),
                                Icon = reader["Icon"].ToString(),
                                TargetValue = Convert.ToInt32(reader["TargetValue"]),
                                CurrentValue = reader["CurrentValue"] == DBNull.Value ? 0 : Convert.ToInt32(reader["CurrentValue"]),
                                IsUnlocked = reader["IsUnlocked"] == DBNull.Value ? 0 : Convert.ToInt32(reader["IsUnlocked"]),
                                UnlockedAt = reader["UnlockedAt"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["UnlockedAt"])
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds one summary per user holding only unlocked achievements. It reads the user list
        /// first, then runs one GetAchievements query per user.
        /// </summary>
        public List<UserAchievementSummary> GetAllUsersAchievements()
        {
            var summaries = new List<UserAchievementSummary>();
            var users = GetUsers();
            foreach (var user in users)
            {
                var all = GetAchievements(user.Id);
                var earned = all.Where(a => a.IsUnlocked == 1).ToList();
                summaries.Add(new UserAchievementSummary
                {
                    UserId = user.Id,
                    UserName = user.Name,
                    EarnedAchievements = earned
                });
            }
            return summaries;
        }

        #endregion

        /// <summary>
        /// Returns the annotations of one page of one revision as a Json.NET array of objects with
        /// camelCase keys: id, pageNumber, x, y, width, height, reviewStatus, approvalStatus and
        /// revision. When nothing matches, the result is '[]'.
        /// </summary>
        public string GetAnnotationsJson(int projectId, int page, int revision)
        {
            var list = new List<object>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // 各アノテーションの最新コメントをサブクエリで取得
                var sql = @"
                    SELECT a.*, (SELECT Content FROM Comments WHERE AnnotationId = a.Id ORDER BY CreatedAt DESC LIMIT 1) as LastComment 
                    FROM Annotations a 
                    WHERE a.ProjectId = @pid AND a.PageNumber = @page AND a.Revision = @revision";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@page", page);
                    cmd.Parameters.AddWithValue("@revision", revision);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new
                            {
                                id = Convert.ToInt32(reader["Id"]),
                                pageNumber = Convert.ToInt32(reader["PageNumber"]),
                                x = Convert.ToDouble(reader["X"]),
                                y = Convert.ToDouble(reader["Y"]),
                                width = Convert.ToDouble(reader["Width"]),
                                height = Convert.ToDouble(reader["Height"]),
                                reviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                approvalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                revision = Convert.ToInt32(reader["Revision"])
                            });
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(list);
        }
        /// <summary>
        /// Reads all annotations of a project across revisions, in database order. Revision is not
        /// copied into the results; GetAnnotationsByProjectId returns the same rows with Revision
        /// filled.
        /// </summary>
        public List<Annotation> GetAllProjectAnnotations(int projectId)
        {
            var list = new List<Annotation>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Annotations WHERE ProjectId = @pid";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Annotation
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Width = Convert.ToDouble(reader["Width"]),
                                Height = Convert.ToDouble(reader["Height"]),
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認"
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Produces the same JSON shape as GetAnnotationsJson, but for every page of one revision,
        /// sorted by page and then Id.
        /// </summary>
        public string GetAllProjectAnnotationsJson(int projectId, int revision)
        {
            var list = new List<object>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    SELECT a.* FROM Annotations a WHERE a.ProjectId = @pid AND a.Revision = @revision ORDER BY a.PageNumber, a.Id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@revision", revision);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new
                            {
                                id = Convert.ToInt32(reader["Id"]),
                                pageNumber = Convert.ToInt32(reader["PageNumber"]),
                                x = Convert.ToDouble(reader["X"]),
                                y = Convert.ToDouble(reader["Y"]),
                                width = Convert.ToDouble(reader["Width"]),
                                height = Convert.ToDouble(reader["Height"]),
                                reviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                approvalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                revision = Convert.ToInt32(reader["Revision"])
                            });
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// Returns an annotation's comments oldest first as JSON, with each author's name taken
        /// from an inner join on Users. Comments whose author row is gone are left out. createdAt
        /// is a DateTime, so Json.NET writes it in its default ISO 8601 form.
        /// </summary>
        public string GetCommentsJson(int annotationId)
        {
            var list = new List<object>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    SELECT c.*, u.Name as UserName 
                    FROM Comments c 
                    JOIN Users u ON c.UserId = u.Id 
                    WHERE c.AnnotationId = @aid 
                    ORDER BY c.CreatedAt ASC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@aid", annotationId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new
                            {
                                id = Convert.ToInt32(reader["Id"]),
                                userId = Convert.ToInt32(reader["UserId"]),
                                userName = reader["UserName"].ToString(),
                                content = reader["Content"]?.ToString(),
                                category = reader["Category"]?.ToString() ?? "回答用",
                                imagePath = reader["ImagePath"]?.ToString(),
                                createdAt = Convert.ToDateTime(reader["CreatedAt"])
                            });
                        }
                    }
                }
            }

            return JsonConvert.SerializeObject(list);
        }
        /// <summary>
        /// Changes only the text; Category, ImagePath and CreatedAt stay as they were.
        /// </summary>
        public void UpdateComment(int commentId, string content)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Comments SET Content = @content WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", commentId);
                    cmd.Parameters.AddWithValue("@content", content);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Overwrites both status columns at once, so a caller changing one must pass the other's
        /// current value. CLEAN_SWEEP is recorded only when a userId is given, the new review
        /// status is '確認済み', and no annotation on that page remains unchecked. Value is always
        /// true.
        /// </summary>
        public AchievementResult<bool> UpdateAnnotationStatus(int id, string reviewStatus, string approvalStatus, int? userId = null)
        {
            var res = new AchievementResult<bool> { Value = true, NewAchievements = new List<AchievementMaster>() };
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Annotations SET ReviewStatus = @rev, ApprovalStatus = @app WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@rev", reviewStatus);
                    cmd.Parameters.AddWithValue("@app", approvalStatus);
                    cmd.ExecuteNonQuery();
                }
            }
            
            if (userId.HasValue && reviewStatus == "確認済み")
            {
                if (IsPageCleared(id))
                    res.NewAchievements.AddRange(UpdateAchievementProgress(userId.Value, "CLEAN_SWEEP"));
            }
            return res;
        }

        /// <summary>
        /// Deletes one comment; its annotation and the other comments on it remain.
        /// </summary>
        public void DeleteComment(int commentId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "DELETE FROM Comments WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", commentId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes an annotation and its comments in one transaction. Comments go first so that
        /// none are left pointing at a missing annotation. Any failure rolls back both deletes and
        /// rethrows the exception.
        /// </summary>
        public void DeleteAnnotation(int annotationId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 先にコメントを削除
                        using (var cmd = new SQLiteCommand("DELETE FROM Comments WHERE AnnotationId = @aid", conn))
                        {
                            cmd.Parameters.AddWithValue("@aid", annotationId);
                            cmd.ExecuteNonQuery();
                        }

                        // 次にアノテーションを削除
                        using (var cmd = new SQLiteCommand("DELETE FROM Annotations WHERE Id = @aid", conn))
                        {
                            cmd.Parameters.AddWithValue("@aid", annotationId);
                            cmd.ExecuteNonQuery();
                        }

                        // The commit makes both deletes visible together; until then other
                        // connections still see the annotation and its comments.
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same pattern for every annotation of one project revision. The comment
        /// DELETE selects Ids through a subquery on Annotations, so it has to run before the
        /// annotations are removed. Stamps of that revision are not touched.
        /// </summary>
        public void DeleteAnnotationsByRevision(int projectId, int revision)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. 該当アノテーションの関連コメントを削除
                        var sqlComments = "DELETE FROM Comments WHERE AnnotationId IN (SELECT Id FROM Annotations WHERE ProjectId = @pid AND Revision = @rev)";
                        using (var c = new SQLiteCommand(sqlComments, conn))
                        {
                            c.Parameters.AddWithValue("@pid", projectId);
                            c.Parameters.AddWithValue("@rev", revision);
                            c.ExecuteNonQuery();
                        }

                        // 2. アノテーション本体を削除
                        var sqlAnno = "DELETE FROM Annotations WHERE ProjectId = @pid AND Revision = @rev";
                        using (var a = new SQLiteCommand(sqlAnno, conn))
                        {
                            a.Parameters.AddWithValue("@pid", projectId);
                            a.Parameters.AddWithValue("@rev", revision);
                            a.ExecuteNonQuery();
                        }

                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        // アノテーションデータ格納用の単純なクラス
        public class AnnotationData
        {
            /// <summary>
            /// Flat record returned by GetAnnotationsList, holding the position, size, statuses and
            /// revision of one annotation without its project Id.
            /// </summary>
            public int Id { get; set; }
            public int PageNumber { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public string ReviewStatus { get; set; }
            public string ApprovalStatus { get; set; }
            public int Revision { get; set; }
        }

        /// <summary>
        /// Returns one revision's annotations as AnnotationData, ordered by page and then Id. These
        /// are the same rows in the same order as GetAllProjectAnnotationsJson.
        /// </summary>
        public List<AnnotationData> GetAnnotationsList(int projectId, int revision)
        {
            var list = new List<AnnotationData>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    SELECT * FROM Annotations 
                    WHERE ProjectId = @pid AND Revision = @revision 
                    ORDER BY PageNumber, Id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@revision", revision);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new AnnotationData
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Width = Convert.ToDouble(reader["Width"]),
                                Height = Convert.ToDouble(reader["Height"]),
                                ReviewStatus = reader["ReviewStatus"]?.ToString() ?? "未確認",
                                ApprovalStatus = reader["ApprovalStatus"]?.ToString() ?? "未承認",
                                Revision = Convert.ToInt32(reader["Revision"])
                            });
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Empties Comments, Annotations and Projects in the shared database. It then deletes the
        /// projects folder under the given shared folder, with all its contents, and recreates it
        /// empty. ProjectHistory, Stamps, Notifications, Users and the other tables keep their
        /// rows, and AUTOINCREMENT counters are not reset. Directory.Delete throws if a file in the
        /// folder cannot be removed, and by then the tables are already cleared.
        /// </summary>
        public void ClearAllData(string sharedFolderPath)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // テーブルをトランケート相当（SQLiteにはないので削除）
                using (var cmd = new SQLiteCommand("DELETE FROM Comments", conn)) cmd.ExecuteNonQuery();
                using (var cmd = new SQLiteCommand("DELETE FROM Annotations", conn)) cmd.ExecuteNonQuery();
                using (var cmd = new SQLiteCommand("DELETE FROM Projects", conn)) cmd.ExecuteNonQuery();
            }

            // プロジェクトファイルの物理削除
            string projectDir = System.IO.Path.Combine(sharedFolderPath, "projects");
            if (System.IO.Directory.Exists(projectDir))
            {
                System.IO.Directory.Delete(projectDir, true);
            }

            // The folder is created even when it did not exist before, so it is always present
            // after this call.
            System.IO.Directory.CreateDirectory(projectDir);
        }

        /// <summary>
        /// Rolls a project back, inside a transaction, to the revision stored in one ProjectHistory
        /// row. Comments, annotations and stamps with a higher revision are deleted. History rows
        /// from the target revision upward are deleted, since the target becomes current again. The
        /// project is then pointed at the target revision and its file. For example, with current
        /// revision 4 and history 1 to 3, reverting to the row for 2 removes annotations of 3 and 4
        /// and history rows 2 and 3, leaving history 1 and the project on revision 2. Statuses are
        /// left unchanged.
        /// </summary>
        public void RevertProjectRevision(int projectId, int historyId)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 1. 対象バージョンの情報を取得
                        var sqlHist = "SELECT Revision, FilePath FROM ProjectHistory WHERE Id = @hid";
                        int targetRev = 0;
                        string targetPath = "";
                        using (var cmd = new SQLiteCommand(sqlHist, conn))
                        {
                            cmd.Parameters.AddWithValue("@hid", historyId);
                            using (var reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    targetRev = Convert.ToInt32(reader["Revision"]);
                                    targetPath = reader["FilePath"].ToString();
                                }
                            }
                        }

                        // A missing history row leaves targetRev at 0. Throwing here rolls back
                        // through the catch before anything is deleted. A history row whose
                        // Revision is 0 is treated the same way.
                        if (targetRev == 0) throw new Exception("History record not found.");

                        // 2. そのリビジョン以降のコメント、アノテーション、記録を削除
                        // コメントを削除
                        var sqlDelComm =
                            "DELETE FROM Comments WHERE AnnotationId IN (SELECT Id FROM Annotations WHERE ProjectId = @pid AND Revision > @rev)";
                        using (var cmd = new SQLiteCommand(sqlDelComm, conn))
                        {
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.Parameters.AddWithValue("@rev", targetRev);
                            cmd.ExecuteNonQuery();
                        }

                        // アノテーションを削除
                        var sqlDelAnno = "DELETE FROM Annotations WHERE ProjectId = @pid AND Revision > @rev";
                        using (var cmd = new SQLiteCommand(sqlDelAnno, conn))
                        {
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.Parameters.AddWithValue("@rev", targetRev);
                            cmd.ExecuteNonQuery();
                        }

                        // スタンプを削除
                        using (var cmd = new SQLiteCommand("DELETE FROM Stamps WHERE ProjectId = @pid AND Revision > @rev", conn))
                        {
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.Parameters.AddWithValue("@rev", targetRev);
                            cmd.ExecuteNonQuery();
                        }

                        // 履歴を削除
                        var sqlDelHist = "DELETE FROM ProjectHistory WHERE ProjectId = @pid AND Revision >= @rev";
                        using (var cmd = new SQLiteCommand(sqlDelHist, conn))
                        {
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.Parameters.AddWithValue("@rev", targetRev);
                            cmd.ExecuteNonQuery();
                        }

                        // 3. プロジェクトの現在の状態を対象バージョンに戻す
                        var sqlUpdateProj = "UPDATE Projects SET CurrentRevision = @rev, FilePath = @path WHERE Id = @pid";
                        using (var cmd = new SQLiteCommand(sqlUpdateProj, conn))
                        {
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.Parameters.AddWithValue("@rev", targetRev);
                            cmd.Parameters.AddWithValue("@path", targetPath);
                            cmd.ExecuteNonQuery();
                        }

                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        // アチーブメント定義をDBと同期する
        private void SyncAchievementDefinitions()
        {
            // Upserts every built-in achievement by Key, so titles, descriptions, icons and
            // targets in the database follow this list on each start. UserAchievements progress is
            // left alone. Keys dropped from the list stay in the table. A changed TargetValue only
            // affects later progress checks, and rows already unlocked stay unlocked.
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                
                // 定義リスト (Key, Title, Description, Icon, TargetValue)
                var definitions = new List<(string, string, string, string, int)>
                {
                    // 成長系
                    ("COMMENT_FIRST", "校正デビュー", "初めてコメントを投稿しました。", "🖋️", 1),
                    ("COMMENT_POWER", "校正の達人", "合計10件のコメントを投稿しました。", "🔥", 10),
                    ("PROJECT_LEAD", "プロジェクトリーダー", "初めてプロジェクトを作成しました。", "🏗️", 1),
                    ("PROJECT_COMPLETE", "完遂の喜び", "プロジェクトを承認しました。", "👑", 1),
                    ("FEATHER_SPEED", "瞬速のレスポンス", "メンションに1時間以内に返信しました。", "⚡", 1),
                    ("ONE_SHOT_MASTER", "一発合格の匠", "Rev 1でプロジェクトが承認されました。", "🎯", 1),
                    ("NETWORKER", "メンション・マスター", "メンション機能を活用しました。", "🤝", 1),
                    ("SUPPORT_PRO", "影の立役者", "他人の指摘に20回アドバイスしました。", "🛡️", 20),
                    ("WEB_SPECIALIST", "Webスクレイパー", "Webサイトから5回取り込みを行いました。", "🌐", 5),
                    ("REPORT_EXPERT", "ドキュメント・レポーター", "報告書を10回出力しました。", "📊", 10),
                    // 隠しアチーブメント
                    ("NIGHT_OWL", "ナイトオウル", "夜間（17:00～03:00）に作業を行いました。", "🦉", 1),
                    ("MORNING_GLORY", "朝の先駆者", "早朝（06:00～09:00）に作業を行いました。", "🌅", 1),
                    ("MARATHON_RUNNER", "マラソンランナー", "1つのプロジェクトで20件以上のコメントを投稿しました。", "🏃", 20),
                    ("EAGLE_EYE", "研ぎ澄まされた眼", "累計50件以上の指摘箇所に関わりました。", "🦅", 50),
                    ("DILIGENT_WORKER", "皆勤賞", "5日間連続で作業を行いました。", "📅", 1),
                    ("SOCIAL_BUTTERFLY", "社交家", "3人以上の異なるメンバーとメンションでやり取りしました。", "🦋", 1),
                    ("WORD_SMITH", "言葉の練金術師", "100文字以上の丁寧な解説・指摘を行いました。", "📜", 1),
                    ("PRECISION_STRIKE", "精密射撃", "簡潔で的確な指摘を20回以上行いました。", "🎯", 20),
                    ("STAMP_COLLECTOR", "スタンプ・コレクター", "画像付きコメントを累計5回投稿しました。", "🖼️", 5),
                    ("CLEAN_SWEEP", "パフェー・クリーン", "特定のページの指摘確認をすべて完了しました。", "🧹", 1)
                };

                // ON CONFLICT(Key) relies on the UNIQUE constraint on Achievements.Key. excluded
                // refers to the values this INSERT tried to write.
                foreach (var (key, title, desc, icon, target) in definitions)
                {
                    var sql = @"
                        INSERT INTO Achievements (Key, Title, Description, Icon, TargetValue) 
                        VALUES (@key, @title, @desc, @icon, @target)
                        ON CONFLICT(Key) DO UPDATE SET 
                            Title = excluded.Title, 
                            Description = excluded.Description, 
                            Icon = excluded.Icon, 
                            TargetValue = excluded.TargetValue";
                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@title", title);
                        cmd.Parameters.AddWithValue("@desc", desc);
                        cmd.Parameters.AddWithValue("@icon", icon);
                        cmd.Parameters.AddWithValue("@target", target);
                        cmd.ExecuteNonQuery();
                    }
                }
                UpdateSystemVersion();
            }
        }

        /// <summary>
        /// Deletes all project-related rows and all user achievement progress in one transaction,
        /// dependent rows before the rows they refer to. It then removes the sqlite_sequence
        /// entries of the listed tables, so their AUTOINCREMENT Ids restart from 1. Users, Cases,
        /// SystemSettings and the Achievements definitions are kept, and project files on disk are
        /// not touched. The UserAchievements counter is not in the reset list.
        /// </summary>
        public void ClearAllProjectData()
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 依存関係の逆順で削除
                        using (var cmd = new SQLiteCommand("DELETE FROM Comments", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM Annotations", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM ProjectHistory", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM Projects", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM Notifications", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM UserAchievements", conn)) cmd.ExecuteNonQuery();
                        using (var cmd = new SQLiteCommand("DELETE FROM Stamps", conn)) cmd.ExecuteNonQuery();
                        
                        // IDリセット
                        using (var cmd = new SQLiteCommand("DELETE FROM sqlite_sequence WHERE name IN ('Projects', 'Annotations', 'Comments', 'ProjectHistory', 'Notifications', 'Stamps')", conn)) cmd.ExecuteNonQuery();

                        // Committing once makes the whole reset visible together. If any step
                        // throws, the catch rolls every delete back and rethrows.
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        #region Presence Tracking

        /// <summary>
        /// Records in the local database that the user is active in a project now. UserId is the
        /// key, so each call replaces the user's row, and a user is listed for one project at a
        /// time.
        /// </summary>
        public void UpdatePresence(int userId, int projectId)
        {
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                var sql = @"INSERT OR REPLACE INTO UserPresence (UserId, ProjectId, LastActiveAt) 
                            VALUES (@uid, @pid, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@uid", userId);
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads from the local database the user Ids whose last activity in this project falls
        /// within the last 30 seconds, then looks up their names in the shared database. A user
        /// stays listed only if UpdatePresence is called again within 30 seconds.
        /// </summary>
        public List<string> GetActiveUsers(int projectId)
        {
            var list = new List<string>();
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                // 30秒以内に活動があればオンラインとみなす
                var sql = "SELECT UserId FROM UserPresence WHERE ProjectId = @pid AND LastActiveAt > @timeout";
                var ids = new List<int>();
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    // LastActiveAt and this cutoff are both written through DateTime parameters,
                    // so they share one stored format and the comparison follows time order.
                    cmd.Parameters.AddWithValue("@timeout", DateTime.Now.AddSeconds(-30));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) ids.Add(Convert.ToInt32(reader["UserId"]));
                    }
                }

                // An empty Id list skips the second query. The IN list is built from integers, and
                // names come back in the order the shared database returns them, not by activity
                // time.
                if (ids.Count > 0)
                {
                    using (var sharedConn = new SQLiteConnection(_connectionString))
                    {
                        sharedConn.Open();
                        var nameSql = $"SELECT Name FROM Users WHERE Id IN ({string.Join(",", ids)})";
                        using (var cmd = new SQLiteCommand(nameSql, sharedConn))
                        {
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read()) list.Add(reader["Name"].ToString());
                            }
                        }
                    }
                }
            }
            return list;
        }

        #endregion

        #region Stamps

        /// <summary>
        /// Places a stamp at a point on one page of one revision. The user is stored by name, not
        /// by Id.
        /// </summary>
        public void AddStamp(int projectId, int page, double x, double y, string type, string userName, int revision)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = @"
                    INSERT INTO Stamps (ProjectId, PageNumber, X, Y, Type, UserName, Revision, CreatedAt)
                    VALUES (@pid, @page, @x, @y, @type, @user, @rev, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@page", page);
                    cmd.Parameters.AddWithValue("@x", x);
                    cmd.Parameters.AddWithValue("@y", y);
                    cmd.Parameters.AddWithValue("@type", type);
                    cmd.Parameters.AddWithValue("@user", userName);
                    cmd.Parameters.AddWithValue("@rev", revision);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the stamps of one page and revision; stamps of other revisions stay in the table
        /// but are not returned here.
        /// </summary>
        public List<Stamp> GetStampsByPage(int projectId, int page, int revision)
        {
            var list = new List<Stamp>();
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM Stamps WHERE ProjectId = @pid AND PageNumber = @page AND Revision = @rev";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@page", page);
                    cmd.Parameters.AddWithValue("@rev", revision);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Stamp
                            {
                                Id = Convert.ToInt32(reader["Id"]),
                                ProjectId = Convert.ToInt32(reader["ProjectId"]),
                                PageNumber = Convert.ToInt32(reader["PageNumber"]),
                                X = Convert.ToDouble(reader["X"]),
                                Y = Convert.ToDouble(reader["Y"]),
                                Type = reader["Type"].ToString(),
                                UserName = reader["UserName"]?.ToString(),
                                Revision = Convert.ToInt32(reader["Revision"]),
                                CreatedAt = Convert.ToDateTime(reader["CreatedAt"])
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Deletes one stamp by Id; an unknown Id changes nothing.
        /// </summary>
        public void DeleteStamp(int id)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "DELETE FROM Stamps WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        
        /// <summary>
        /// Moves a stamp; its page, revision and type stay the same.
        /// </summary>
        public void UpdateStampPosition(int id, double x, double y)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Stamps SET X = @x, Y = @y WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@x", x);
                    cmd.Parameters.AddWithValue("@y", y);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region Custom Stamps

        /// <summary>
        /// Stores a custom stamp in the local database. UserId and SlotIndex form the primary key,
        /// so saving into an occupied slot replaces its name, image path and time.
        /// </summary>
        public void SaveCustomStamp(int userId, int slotIndex, string name, string imagePath)
        {
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                var sql = "INSERT OR REPLACE INTO CustomStamps (UserId, SlotIndex, Name, ImagePath, CreatedAt) VALUES (@userId, @slot, @name, @path, @now)";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.Parameters.AddWithValue("@slot", slotIndex);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@path", imagePath);
                    cmd.Parameters.AddWithValue("@now", DateTime.Now);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a user's slots in slot order as anonymous objects with SlotIndex, Name and
        /// ImagePath.
        /// </summary>
        public List<object> GetCustomStamps(int userId)
        {
            var list = new List<object>();
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                var sql = "SELECT * FROM CustomStamps WHERE UserId = @userId ORDER BY SlotIndex ASC";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new
                            {
                                SlotIndex = Convert.ToInt32(reader["SlotIndex"]),
                                Name = reader["Name"]?.ToString(),
                                ImagePath = reader["ImagePath"]?.ToString()
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Empties one slot; deleting an empty slot changes nothing.
        /// </summary>
        public void DeleteCustomStamp(int userId, int slotIndex)
        {
            using (var conn = new SQLiteConnection(_localConnectionString))
            {
                conn.Open();
                var sql = "DELETE FROM CustomStamps WHERE UserId = @userId AND SlotIndex = @slot";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@userId", userId);
                    cmd.Parameters.AddWithValue("@slot", slotIndex);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion

        /// <summary>
        /// Changes only BacklogIssueKey of one project.
        /// </summary>
        public void UpdateProjectBacklogIssueKey(int projectId, string issueKey)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                var sql = "UPDATE Projects SET BacklogIssueKey = @key WHERE Id = @id";
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@key", issueKey);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Scans the shared folder for files named 'proofreading ' plus a pattern plus '.db'. The
        /// patterns match names containing copy, Conflict, or the Japanese words for conflict and
        /// copy. Each new match is added to ConflictFiles; if its last write is more than 24 hours
        /// old it is deleted and removed from the list again. The list therefore holds recent
        /// copies and any old ones that could not be deleted. Any error is swallowed so that
        /// Initialize continues.
        /// </summary>
        private void CheckForConflictFiles()
        {
            ConflictFiles.Clear();
            try
            {
                string dir = Path.GetDirectoryName(_dbPath);
                if (Directory.Exists(dir))
                {
                    string[] patterns = { "*copy*", "*Conflict*", "*競合*", "*のコピー*" };
                    foreach (var p in patterns)
                    {
                        var files = Directory.GetFiles(dir, "proofreading " + p + ".db");
                        foreach (var f in files)
                        {
                            // Patterns can overlap, for example a name containing both copy and
                            // Conflict, so this check keeps each path in the list once.
                            if (!ConflictFiles.Contains(f))
                            {
                                ConflictFiles.Add(f);
                                // 自動クリーンアップ：24時間以上古いファイルは自動削除
                                try
                                {
                                    var info = new FileInfo(f);
                                    if (info.LastWriteTime < DateTime.Now.AddHours(-24))
                                    {
                                        File.Delete(f);
                                        ConflictFiles.Remove(f);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        #region Sync Versioning

        /// <summary>
        /// Returns the change counter in row 1, or 0 when the row is missing or the read fails. A
        /// caller can compare two results: any difference means at least one bumping write happened
        /// in between.
        /// </summary>
        public long GetSystemVersion()
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("SELECT Version FROM SystemVersion WHERE Id = 1", conn))
                    {
                        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0);
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds one to the counter in row 1 and stamps it with the current time, on its own
        /// connection. Errors such as an expired busy timeout are swallowed, so the change that
        /// triggered the call stays in place, but the counter does not move for it.
        /// </summary>
        public void UpdateSystemVersion()
        {
            try
            {
                using (var conn = new SQLiteConnection(_connectionString))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("UPDATE SystemVersion SET Version = Version + 1, UpdatedAt = @now WHERE Id = 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@now", DateTime.Now);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        #endregion
    }
}
