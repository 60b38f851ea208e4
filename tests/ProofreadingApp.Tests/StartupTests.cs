/*
 * Checks how DatabaseHelper starts on a shared folder. A first Initialize creates the database
 * with four seed users and twenty achievements. A second Initialize on the same folder keeps the
 * data and adds no seeds again. A two-table proofreading.db of an older layout gets the columns
 * and admin account it lacks. Sync conflict copies beside the database file are reported, or
 * deleted when old, and a change raises the data version by exactly one.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using ProofreadingApp.Data;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class StartupTests
    {
        [Fact]
        public void FirstStartCreatesTheDatabaseWithSeedUsersAndAchievements()
        {
            var db = TestFiles.NewDatabase();

            var users = db.GetUsers();
            // The seed users must come back in this order, compared by LoginId.
            Assert.Equal(new[] { "user1", "rev1", "app1", "admin" }, users.Select(u => u.LoginId));
            Assert.Equal(20, db.GetAchievements(users[0].Id).Count);
        }

        [Fact]
        public void SecondStartKeepsTheDataAndDoesNotRepeatTheAchievements()
        {
            var db = TestFiles.NewDatabase(out string folder);
            db.AddUser("", "校正者A", "起票者", "pw", "a@example.com");

            // A second helper on the same folder acts as a restart. Its Initialize must not seed
            // again, so there are 5 users (4 seeds plus the one added) and user 1 still has 20
            // achievements, not 40.
            var again = new DatabaseHelper(folder);
            again.Initialize();

            Assert.Equal(5, again.GetUsers().Count);
            Assert.Equal(20, again.GetAchievements(1).Count);
        }

        [Fact]
        public void StartOnAnOldDatabaseAddsTheMissingColumnsAndTheAdmin()
        {
            string folder = TestFiles.NewFolder();
            using (var conn = new SQLiteConnection($"Data Source={Path.Combine(folder, "proofreading.db")};Version=3;"))
            {
                conn.Open();
                // Users has only Id, Name and Role, and Projects has only four columns. Initialize
                // has to add the rest before the Login and CreateProject calls below can succeed.
                using (var cmd = new SQLiteCommand("CREATE TABLE Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Role TEXT); CREATE TABLE Projects (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, FilePath TEXT, CreatedAt DATETIME);", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            var db = new DatabaseHelper(folder);
            db.Initialize();
            int id = db.CreateProject("旧DBの案件", "a.pdf", "依頼元", "2026-12-31", "", 1, null).Value;

            Assert.NotNull(db.Login("admin", "admin"));
            var project = db.GetProject(id);
            // Neither the revision nor the approval status is among CreateProject's arguments, so
            // 1 and 未承認 come from what Initialize set up.
            Assert.Equal(1, project.CurrentRevision);
            Assert.Equal("未承認", project.ApprovalStatus);
        }

        [Fact]
        public void SyncConflictCopiesAreReportedAndOldOnesRemoved()
        {
            string folder = TestFiles.NewFolder();
            string fresh = Path.Combine(folder, "proofreading copy 2.db");
            string old = Path.Combine(folder, "proofreading (競合).db");
            File.WriteAllText(fresh, "");
            File.WriteAllText(old, "");
            // The bracketed copy is backdated two days so it counts as old and is deleted. The
            // copy written just now is only listed in ConflictFiles.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));

            var db = new DatabaseHelper(folder);
            db.Initialize();

            Assert.Equal(new[] { fresh }, db.ConflictFiles);
            Assert.True(File.Exists(fresh));
            Assert.False(File.Exists(old));
        }

        [Fact]
        public void EveryChangeRaisesTheDataVersion()
        {
            var db = TestFiles.NewDatabase();
            long before = db.GetSystemVersion();

            db.CreateProject("版管理", "a.pdf", "", "", "", null, null);

            Assert.Equal(before + 1, db.GetSystemVersion());
        }
    }
}
