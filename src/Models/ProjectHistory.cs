/*
 * Plain data holder tying a project id to one revision number and its file path.
 */
using System;

namespace ProofreadingApp.Models
{
    public class ProjectHistory
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public int Revision { get; set; }
        public string FilePath { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
