/*
 * Checks comments on annotations and what they set off: the stored author, category and image
 * path; the JSON the reports read as dynamic objects; achievement progress and first-time awards;
 * mention and reply achievements; and notification read state. User 1 is expected to read back as
 * "起票者1".
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class CommentTests
    {
        [Fact]
        public void CommentsAreAddedEditedDeletedAndListedWithTheirAuthor()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            // The AddComment arguments are annotation, user and content, then an optional category
            // and image path. The next call leaves both out.
            db.AddComment(a, 1, "誤字です", "内部向け", "projects/1_表紙/Rev1/images/img.png");
            db.AddComment(a, 2, "消します");
            // ids[0] is expected to be the first comment added, so this relies on the listing
            // keeping creation order.
            var ids = JArray.Parse(db.GetCommentsJson(a)).Select(c => (int)c["id"]).ToList();

            db.UpdateComment(ids[0], "誤字です（修正）");
            db.DeleteComment(ids[1]);

            // After one edit and one delete, exactly one comment remains. Its userName is the
            // author's display name, not the user id that was passed in.
            var comment = JArray.Parse(db.GetCommentsJson(a)).Single();
            Assert.Equal(("起票者1", "誤字です（修正）", "内部向け", "projects/1_表紙/Rev1/images/img.png"),
                ((string)comment["userName"], (string)comment["content"], (string)comment["category"], (string)comment["imagePath"]));
        }

        [Fact]
        public void TheReportReadsEachCommentsAuthorCategoryAndText()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            db.AddComment(a, 1, "社内メモ", "内部向け");

            // The PDF and Markdown reports read the comments as dynamic objects.
            var c = JsonConvert.DeserializeObject<List<dynamic>>(db.GetCommentsJson(a)).Single();

            // Through dynamic, category is a JSON token, and ToString() turns it into its text.
            Assert.Equal("内部向け", (string)c.category.ToString());
            Assert.Equal("[起票者1] 社内メモ", "[" + (string)c.userName + "] " + (string)c.content);
        }

        [Fact]
        public void AnAchievementIsReportedOnlyWhenItIsFirstEarned()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);

            // COMMENT_FIRST is reported only in the result of the first comment.
            var first = db.AddComment(a, 1, "一件目");
            var second = db.AddComment(a, 1, "二件目");

            Assert.Contains(first.NewAchievements, x => x.Key == "COMMENT_FIRST");
            Assert.DoesNotContain(second.NewAchievements, x => x.Key == "COMMENT_FIRST");
            var power = db.GetAchievements(1).Single(x => x.AchievementKey == "COMMENT_POWER");
            // COMMENT_POWER counts progress: two comments give CurrentValue 2 while IsUnlocked
            // stays 0, so its threshold is above 2.
            Assert.Equal((2, 0), (power.CurrentValue, power.IsUnlocked));
            var earned = db.GetAllUsersAchievements();
            Assert.Contains(earned.Single(s => s.UserId == 1).EarnedAchievements, x => x.AchievementKey == "COMMENT_FIRST");
            // User 2 made no comments here, so no achievements are listed as earned for them.
            Assert.Empty(earned.Single(s => s.UserId == 2).EarnedAchievements);
        }

        [Fact]
        public void MentionsNotifyTheUserAndAFastReplyEarnsFeatherSpeed()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            // The arguments are recipient, sender, project, annotation, message and type. The
            // mention comment below must not add a second notification, or Single() fails.
            db.CreateNotification(2, 1, id, a, "起票者1さんがあなたをメンションしました", "mention");

            var mentioner = db.AddComment(a, 1, "@[uid:2:レビュー者1] 確認してください");
            // User 2 answers straight after being mentioned, which earns FEATHER_SPEED.
            var reply = db.AddComment(a, 2, "確認しました");

            Assert.Contains(mentioner.NewAchievements, x => x.Key == "NETWORKER");
            Assert.Contains(reply.NewAchievements, x => x.Key == "FEATHER_SPEED");
            var note = db.GetUnreadNotifications(2).Single();
            // The notification reads back with sender name and project name filled in, and IsRead
            // is 0 while unread.
            Assert.Equal(("起票者1", "表紙", (int?)a, 0), (note.FromUserName, note.ProjectName, note.AnnotationId, note.IsRead));
        }

        [Fact]
        public void NotificationsAreMarkedReadOneByOneOrAllAtOnce()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.CreateNotification(2, 1, id, null, "一", "mention");
            db.CreateNotification(2, 1, id, null, "二", "mention");
            db.CreateNotification(2, 1, id, null, "三", "mention");
            db.CreateNotification(3, 1, id, null, "他の人", "mention");

            // Marking one of user 2's three notifications as read leaves two unread.
            db.MarkNotificationAsRead(db.GetUnreadNotifications(2).First().Id);
            Assert.Equal(2, db.GetUnreadNotifications(2).Count);

            db.MarkAllNotificationsAsRead(2);
            Assert.Empty(db.GetUnreadNotifications(2));
            // Marking all as read is per recipient: user 3's notification stays unread.
            Assert.Single(db.GetUnreadNotifications(3));
        }
    }
}
