/*
 * Plain data holder for a case; Deadline is kept as a string rather than a date, while CreatedAt
 * is a DateTime.
 */
using System;

namespace ProofreadingApp.Models
{
    public class Case
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ClientName { get; set; }
        public string Deadline { get; set; }
        public string Status { get; set; }
        public string BacklogIssueKey { get; set; }
        public string Remarks { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
