/*
 * Plain data holder for a project; CaseId and ApproverId are nullable ints, so a project may have
 * no case and no approver, and Deadline is a string while CreatedAt is a DateTime.
 */
using System;

namespace ProofreadingApp.Models
{
    public class Project
    {
        public int Id { get; set; }
        public int? CaseId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string ClientName { get; set; }
        public string Deadline { get; set; }
        public string ReviewStatus { get; set; }
        public string ApprovalStatus { get; set; }
        public int? ApproverId { get; set; }
        public string Remarks { get; set; }
        public int CurrentRevision { get; set; }
        public string BacklogIssueKey { get; set; }
        public int PageCount { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
