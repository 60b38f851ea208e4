/*
 * Checks the key-value settings store and ClearAllProjectData. Clearing empties projects,
 * annotations, history, notifications, stamps and achievement progress, but keeps users and
 * settings, and restarts project ids.
 */
using System.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class SettingsAndResetTests
    {
        [Fact]
        public void SettingsAreSavedAndReplaced()
        {
            var db = TestFiles.NewDatabase();

            db.SaveSetting("TeamsWebhookUrl", "http://127.0.0.1:1/old");
            // Saving the same key again replaces the value instead of adding a second one.
            db.SaveSetting("TeamsWebhookUrl", "http://127.0.0.1:1/new");

            Assert.Equal("http://127.0.0.1:1/new", db.GetSetting("TeamsWebhookUrl"));
            // A key that was never saved reads back as null.
            Assert.Null(db.GetSetting("BacklogSpaceUrl"));
        }

        [Fact]
        public void ClearingProjectDataKeepsUsersAndSettingsAndRestartsIds()
        {
            var db = TestFiles.NewDatabase();
            db.SaveSetting("BacklogSpaceUrl", "http://127.0.0.1:1");
            int id = db.CreateProject("表紙", "", "", "", "", 1, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            db.AddComment(a, 1, "誤字");
            db.UpdateProjectRevision(id, 2, "Rev2/b.pdf");
            db.CreateNotification(2, 1, id, a, "通知", "mention");
            db.AddStamp(id, 1, 5, 5, "済", "user1", 1);

            db.ClearAllProjectData();

            Assert.Empty(db.GetProjects());
            Assert.Empty(db.GetAllProjectAnnotations(id));
            Assert.Empty(db.GetProjectHistory(id));
            Assert.Empty(db.GetUnreadNotifications(2));
            // The sum over user 1's achievements must be zero, so every progress counter is reset.
            Assert.Equal(0, db.GetAchievements(1).Sum(x => x.CurrentValue));
            // All four users in the database remain after clearing.
            Assert.Equal(4, db.GetUsers().Count);
            Assert.Equal("http://127.0.0.1:1", db.GetSetting("BacklogSpaceUrl"));
            // The id counter restarts, so the next project gets id 1 again.
            Assert.Equal(1, db.CreateProject("新規", "", "", "", "", null, null).Value);
            // The stamp that was added for project 1, revision 1 is gone, even though a new
            // project 1 now exists.
            Assert.Empty(db.GetStampsByPage(1, 1, 1));
        }
    }
}
