/*
 * Plain data holder for a stamp at an X/Y position on one page of a project, tagged with a user
 * name and a revision number.
 */
using System;

namespace ProofreadingApp.Models
{
    public class Stamp
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public int PageNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string Type { get; set; }
        public string UserName { get; set; }
        public int Revision { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
