/*
 * Checks project records: creation and its achievement, edits of details, remarks and review
 * status, new revisions that move the old file into history, reverting to an earlier revision,
 * approval that carries over to annotations, and deletion. Each test starts from
 * TestFiles.NewDatabase.
 */
using System;
using System.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void CreatingAProjectStoresItsDetailsAndUnlocksProjectLead()
        {
            var db = TestFiles.NewDatabase();
            // The logged-in user is the creator, so PROJECT_LEAD shows up in the creation result.
            int creator = db.Login("user1", "pass1").Id;

            var result = db.CreateProject("表紙", "tmp.pdf", "A社", "2026-12-20", "備考", creator, null);
            // The path set afterwards contains the new id, so it can only be written once
            // CreateProject has returned that id.
            db.UpdateProjectPath(result.Value, "projects/1_表紙/Rev1/proof.pdf");
            db.UpdateProjectPageCount(result.Value, 3);

            Assert.Contains(result.NewAchievements, a => a.Key == "PROJECT_LEAD");
            var project = db.GetProjects().Single();
            // A new project starts at revision 1 with review status "未着手".
            Assert.Equal(("表紙", "A社", "projects/1_表紙/Rev1/proof.pdf", 3, 1, "未着手"),
                (project.Name, project.ClientName, project.FilePath, project.PageCount, project.CurrentRevision, project.ReviewStatus));
        }

        [Fact]
        public void ProjectDetailsRemarksAndReviewStatusCanBeChanged()
        {
            var db = TestFiles.NewDatabase();
            int caseId = db.CreateCase("年末号", "", "", "", "");
            int id = db.CreateProject("表紙", "a.pdf", "A社", "", "", null, null).Value;

            // UpdateProjectDetails sets name, client, deadline, remarks and case. The next call
            // overwrites only the remarks, so "詳細" is replaced.
            db.UpdateProjectDetails(id, "裏表紙", "B社", "2026-12-24", "詳細", caseId);
            db.UpdateProjectRemarks(id, "備考のみ変更");
            db.UpdateProjectReviewStatus(id, "レビュー中");

            var p = db.GetProject(id);
            Assert.Equal(("裏表紙", "B社", "2026-12-24", "備考のみ変更", "レビュー中", (int?)caseId),
                (p.Name, p.ClientName, p.Deadline, p.Remarks, p.ReviewStatus, p.CaseId));
        }

        [Fact]
        public void ANewRevisionKeepsTheOldFileInTheHistory()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.UpdateProjectPath(id, "projects/1_表紙/Rev1/a.pdf");
            // The status is set here to show that a new revision resets it.
            db.UpdateProjectReviewStatus(id, "完了");

            // The arguments are project, new revision number and new path. The revision-1 path
            // moves into history.
            db.UpdateProjectRevision(id, 2, "projects/1_表紙/Rev2/b.pdf");

            Assert.Equal("projects/1_表紙/Rev1/a.pdf", db.GetProjectFilePath(id, 1));
            Assert.Equal("projects/1_表紙/Rev2/b.pdf", db.GetProjectFilePath(id, 2));
            // -1 asks for the current revision. An unknown revision such as 3 returns null.
            Assert.Equal("projects/1_表紙/Rev2/b.pdf", db.GetProjectFilePath(id, -1));
            Assert.Null(db.GetProjectFilePath(id, 3));
            var project = db.GetProject(id);
            // A new revision resets review to "未着手" and approval to "未承認".
            Assert.Equal((2, "未着手", "未承認"), (project.CurrentRevision, project.ReviewStatus, project.ApprovalStatus));
            var history = db.GetProjectHistory(id).Single();
            Assert.Equal((1, "projects/1_表紙/Rev1/a.pdf"), (history.Revision, history.FilePath));
        }

        [Fact]
        public void RevertingGoesBackToTheRevisionAndDropsWhatCameAfter()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.UpdateProjectPath(id, "Rev1/a.pdf");
            int kept = db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);
            db.UpdateProjectRevision(id, 2, "Rev2/b.pdf");
            int dropped = db.CreateAnnotation(id, 1, 2, 2, 2, 2, "未確認", 2);
            db.AddComment(dropped, 1, "消える");
            // The AddStamp arguments are project, page, x, y, type, user name and revision. This
            // stamp belongs to revision 2.
            db.AddStamp(id, 1, 5, 5, "済", "user1", 2);
            // RevertProjectRevision takes the history row id, not a revision number.
            int historyId = db.GetProjectHistory(id).Single().Id;

            db.RevertProjectRevision(id, historyId);

            var project = db.GetProject(id);
            Assert.Equal((1, "Rev1/a.pdf"), (project.CurrentRevision, project.FilePath));
            // Only the revision-1 annotation survives. The revision-2 annotation goes, and its
            // comment goes with it.
            Assert.Equal(new[] { kept }, db.GetAllProjectAnnotations(id).Select(a => a.Id));
            Assert.Equal("[]", db.GetCommentsJson(dropped));
            // The history row that was reverted to is removed as well, leaving no history.
            Assert.Empty(db.GetProjectHistory(id));
            Assert.Empty(db.GetStampsByPage(id, 1, 2));
        }

        [Fact]
        public void RevertingToAnUnknownHistoryChangesNothing()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.UpdateProjectRevision(id, 2, "Rev2/b.pdf");

            // Assert.Throws matches the exact type, so an unknown history id must throw a plain
            // Exception and leave revision 2 as current.
            Assert.Throws<Exception>(() => db.RevertProjectRevision(id, 999));
            Assert.Equal(2, db.GetProject(id).CurrentRevision);
        }

        [Fact]
        public void ApprovingAProjectApprovesItsAnnotations()
        {
            var db = TestFiles.NewDatabase();
            int approver = db.Login("app1", "pass1").Id;
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.CreateAnnotation(id, 1, 1, 1, 1, 1, "確認済み", 1);

            // Rejection with "却下" leaves the annotation's approval at "未承認".
            db.UpdateProjectStatus(id, "却下", approver);
            Assert.Equal("未承認", db.GetAllProjectAnnotations(id).Single().ApprovalStatus);

            // Approval copies "承認済み" onto each annotation and records the approver on the project.
            var result = db.UpdateProjectStatus(id, "承認済み", approver);

            Assert.Equal("承認済み", db.GetAllProjectAnnotations(id).Single().ApprovalStatus);
            var project = db.GetProject(id);
            Assert.Equal(("承認済み", (int?)approver), (project.ApprovalStatus, project.ApproverId));
            Assert.Contains(result.NewAchievements, a => a.Key == "PROJECT_COMPLETE");
            Assert.Contains(result.NewAchievements, a => a.Key == "ONE_SHOT_MASTER");
        }

        [Fact]
        public void DeletingAProjectDeletesItsAnnotations()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateProject("表紙", "", "", "", "", null, null).Value;
            db.CreateAnnotation(id, 1, 1, 1, 1, 1, "未確認", 1);

            db.DeleteProject(id);

            Assert.Null(db.GetProject(id));
            // Deleting a project also removes its annotations.
            Assert.Empty(db.GetAllProjectAnnotations(id));
        }
    }
}
