/*
 * Plain data holder for a notification naming a target user, a sending user and a project;
 * AnnotationId may be null, and IsRead is an int rather than a bool.
 */
using System;

namespace ProofreadingApp.Models
{
    public class Notification
    {
        public int Id { get; set; }
        public int TargetUserId { get; set; }
        public int FromUserId { get; set; }
        public string FromUserName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int? AnnotationId { get; set; }
        public string Message { get; set; }
        public string Type { get; set; }
        public int IsRead { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
