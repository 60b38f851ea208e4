/*
 * Checks placed stamps, custom stamp slots per user, and presence. The presence test opens the
 * local SQLite file directly and backdates one user's activity instead of waiting 30 seconds.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class StampAndPresenceTests
    {
        [Fact]
        public void StampsAreListedByPageAndRevisionMovedAndDeleted()
        {
            var db = TestFiles.NewDatabase();
            // No project is created first. AddStamp takes the project id as given.
            db.AddStamp(1, 1, 10, 20, "確認済", "起票者1", 1);
            db.AddStamp(1, 1, 30, 40, "要修正", "起票者1", 2);
            db.AddStamp(1, 2, 50, 60, "要修正", "起票者1", 1);
            // Page 1 of revision 1 holds one stamp. The revision-2 stamp on the same page is left
            // out.
            var stamp = db.GetStampsByPage(1, 1, 1).Single();

            // Moving a stamp changes only X and Y. Type and user name stay as they were.
            db.UpdateStampPosition(stamp.Id, 15, 25);
            var moved = db.GetStampsByPage(1, 1, 1).Single();
            Assert.Equal(("確認済", "起票者1", 15.0, 25.0), (moved.Type, moved.UserName, moved.X, moved.Y));

            db.DeleteStamp(stamp.Id);
            Assert.Empty(db.GetStampsByPage(1, 1, 1));
            // The revision-2 stamp on page 1 is still there.
            Assert.Single(db.GetStampsByPage(1, 1, 2));
        }

        [Fact]
        public void CustomStampsAreKeptPerUserAndSlot()
        {
            var db = TestFiles.NewDatabase();
            int user = 7001;
            db.SaveCustomStamp(user, 1, "旧", "stamps/custom/custom_1_a.png");
            // Slots are keyed by user and slot index, so a second save to slot 1 replaces "旧".
            db.SaveCustomStamp(user, 1, "新", "stamps/custom/custom_1_b.png");
            db.SaveCustomStamp(user, 2, "二", "stamps/custom/custom_2_a.png");
            // Another user's slot 1 is separate and must not show up below.
            db.SaveCustomStamp(user + 1, 1, "他人", "stamps/custom/custom_1_c.png");

            db.DeleteCustomStamp(user, 2);

            var stamps = JArray.FromObject(db.GetCustomStamps(user));
            // Serialisation uses the property names SlotIndex, Name and ImagePath. After the
            // delete, only slot 1 is left.
            Assert.Equal("[{\"SlotIndex\":1,\"Name\":\"新\",\"ImagePath\":\"stamps/custom/custom_1_b.png\"}]", stamps.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void OnlyUsersActiveOnTheProjectWithinThirtySecondsArePresent()
        {
            var db = TestFiles.NewDatabase();
            int project = 8001;
            db.UpdatePresence(1, project);
            db.UpdatePresence(2, project);
            db.UpdatePresence(3, project + 1);

            // Searches every folder under LocalApplicationData for local_system.db. Single() fails
            // if there is no such file or more than one.
            string localDb = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "local_system.db", SearchOption.AllDirectories).Single();
            using (var conn = new SQLiteConnection($"Data Source={localDb};Version=3;"))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand("UPDATE UserPresence SET LastActiveAt = @then WHERE UserId = 2", conn))
                {
                    // 31 seconds back puts user 2 just outside the 30-second window.
                    cmd.Parameters.AddWithValue("@then", DateTime.Now.AddSeconds(-31));
                    cmd.ExecuteNonQuery();
                }
            }

            // User 3 is active on another project and user 2 is stale, so only user 1 is returned,
            // listed by display name.
            Assert.Equal(new[] { "起票者1" }, db.GetActiveUsers(project));
        }
    }
}
