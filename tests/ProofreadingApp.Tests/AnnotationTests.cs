/*
 * Checks how the database stores annotations: creating boxes on a page of a given revision, moving
 * them, listing them as JSON, awarding achievements on status changes, and deleting an annotation
 * together with its comments. Each test starts from TestFiles.NewDatabase.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class AnnotationTests
    {
        [Fact]
        public void AnnotationsAreListedByPageAndRevisionAndCanBeMoved()
        {
            var db = TestFiles.NewDatabase();
            // The CreateProject arguments are name, file path, client, deadline, remarks, creator
            // id and case id. The result's Value is the new project id.
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            // The CreateAnnotation arguments are project, page, x, y, width, height, review status
            // and revision.
            int a = db.CreateAnnotation(id, 2, 10, 20, 30, 40, "未確認", 1);
            int b = db.CreateAnnotation(id, 1, 5, 5, 5, 5, "未確認", 1);
            // This annotation is on page 2 but in revision 2, so GetAnnotationsJson(id, 2, 1) must
            // leave it out, or Single() fails.
            db.CreateAnnotation(id, 2, 1, 1, 1, 1, "未確認", 2);

            // UpdateAnnotation takes only position and size. The new approval status is expected
            // to read back as "未承認".
            db.UpdateAnnotation(a, 11, 21, 31, 41);

            var page2 = JArray.Parse(db.GetAnnotationsJson(id, 2, 1)).Single();
            Assert.Equal((a, 11.0, 21.0, 31.0, 41.0, "未確認", "未承認"),
                ((int)page2["id"], (double)page2["x"], (double)page2["y"], (double)page2["width"], (double)page2["height"], (string)page2["reviewStatus"], (string)page2["approvalStatus"]));
            // b is on page 1 and a is on page 2, so b is listed first even though it was created
            // later.
            Assert.Equal(new[] { b, a }, JArray.Parse(db.GetAllProjectAnnotationsJson(id, 1)).Select(x => (int)x["id"]));
            Assert.Equal(id, db.GetAnnotation(a).ProjectId);
        }

        [Fact]
        public void ConfirmingTheLastAnnotationOfAPageEarnsCleanSweep()
        {
            var db = TestFiles.NewDatabase();
            int user = db.Login("rev1", "pass1").Id;
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int first = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            int second = db.CreateAnnotation(id, 1, 2, 2, 2, 2, "未確認", 1);
            db.CreateAnnotation(id, 2, 3, 3, 3, 3, "未確認", 1);

            // The second annotation on page 1 is still open, so this first confirmation earns
            // nothing.
            var partly = db.UpdateAnnotationStatus(first, "確認済み", "未承認", user);
            var cleared = db.UpdateAnnotationStatus(second, "確認済み", "承認済み", user);

            Assert.Empty(partly.NewAchievements);
            // The annotation on page 2 stays open, so CLEAN_SWEEP depends on clearing one page,
            // not the whole project.
            Assert.Contains(cleared.NewAchievements, x => x.Key == "CLEAN_SWEEP");
            var annotation = db.GetAnnotation(second);
            Assert.Equal(("確認済み", "承認済み"), (annotation.ReviewStatus, annotation.ApprovalStatus));
        }

        [Fact]
        public void DeletingAnAnnotationDeletesItsComments()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            int a = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            db.AddComment(a, 1, "誤字");

            db.DeleteAnnotation(a);

            Assert.Null(db.GetAnnotation(a));
            // Once the annotation is gone, its comment list comes back as an empty JSON array.
            Assert.Equal("[]", db.GetCommentsJson(a));
        }
    }
}
