/*
 * Checks users against a fresh seeded database. Login accepts a login ID or an email with the
 * password and returns null on a wrong password. Added users get numbered login IDs, and stored
 * passwords never equal the text given.
 */
using System.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class UserTests
    {
        [Fact]
        public void LoginTakesTheLoginIdOrTheEmailWithThePassword()
        {
            var db = TestFiles.NewDatabase();

            Assert.Equal("システム管理者", db.Login("admin", "admin").Name);
            Assert.Equal("レビュー者", db.Login("reviewer1@example.com", "pass1").Role);
            Assert.Null(db.Login("admin", "wrong"));
            // The seed users' passwords are stored hashed, not as given.
            Assert.DoesNotContain(db.GetUsers(), u => u.Password == "admin" || u.Password == "pass1");
        }

        [Fact]
        public void NewUsersGetNumberedLoginIds()
        {
            var db = TestFiles.NewDatabase();

            // The login ID argument, whether "whatever" or empty, is ignored. Added users get
            // PR001 and PR002 in order, read after skipping the four seed users.
            db.AddUser("whatever", "校正者A", "起票者", "pw", "a@example.com");
            db.AddUser("", "校正者B", "起票者", "pw", "b@example.com");

            var ids = db.GetUsers().Skip(4).Select(u => u.LoginId);
            Assert.Equal(new[] { "PR001", "PR002" }, ids);
        }

        [Fact]
        public void UsersCanBeEditedGivenANewPasswordAndDeleted()
        {
            var db = TestFiles.NewDatabase();
            db.AddUser("", "校正者A", "起票者", "pw", "a@example.com");
            // The first added user gets PR001, so the new user can log in with that ID and the
            // password "pw".
            int id = db.Login("PR001", "pw").Id;

            db.UpdateUser(id, "校正者A改", "承認者", "a2@example.com", "backlog-7");
            db.UpdateUserPassword(id, "new");

            // After the password change the old password fails, and the changed email now works as
            // the login name.
            Assert.Null(db.Login("PR001", "pw"));
            var user = db.Login("a2@example.com", "new");
            Assert.Equal(("校正者A改", "承認者", "backlog-7"), (user.Name, user.Role, user.BacklogUserId));
            Assert.NotEqual("new", user.Password);

            db.DeleteUser(id);
            Assert.DoesNotContain(db.GetUsers(), u => u.Id == id);
        }
    }
}
