/*
 * Checks case records: creating, editing in full, changing status alone, listing, and looking up a
 * missing id. Deleting a case clears the link on its projects instead of deleting them.
 */
using System.Linq;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class CaseTests
    {
        [Fact]
        public void CasesAreCreatedEditedAndListed()
        {
            var db = TestFiles.NewDatabase();
            int id = db.CreateCase("年末号", "A社", "2026-12-20", "備考", "PRJ-1");

            // UpdateCase takes name, client, deadline, remarks and status, but not the issue key.
            // The key keeps its created value "PRJ-1".
            db.UpdateCase(id, "年末号（改）", "B社", "2026-12-25", "変更", "未完了");
            db.UpdateCaseStatus(id, "完了");

            var found = db.GetCase(id);
            Assert.Equal(("年末号（改）", "B社", "2026-12-25", "変更", "完了", "PRJ-1"),
                (found.Name, found.ClientName, found.Deadline, found.Remarks, found.Status, found.BacklogIssueKey));
            Assert.Equal(new[] { id }, db.GetCases().Select(c => c.Id));
            // id + 1 was never created, so the lookup returns null rather than throwing.
            Assert.Null(db.GetCase(id + 1));
        }

        [Fact]
        public void DeletingACaseUnlinksItsProjects()
        {
            var db = TestFiles.NewDatabase();
            int caseId = db.CreateCase("年末号", "A社", "", "", "");
            // The last CreateProject argument links the project to the case.
            int projectId = db.CreateProject("表紙", "a.pdf", "A社", "", "", null, caseId).Value;
            Assert.Equal(new[] { projectId }, db.GetProjectsByCaseId(caseId).Select(p => p.Id));

            db.DeleteCase(caseId);

            Assert.Null(db.GetCase(caseId));
            Assert.Null(db.GetProject(projectId).CaseId);
            Assert.Empty(db.GetProjectsByCaseId(caseId));
        }
    }
}
