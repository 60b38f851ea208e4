/*
 * One user's progress on one achievement: the definition fields of AchievementMaster alongside
 * CurrentValue, an int IsUnlocked flag and an UnlockedAt time that may be null.
 */
using System;

namespace ProofreadingApp.Models
{
    public class UserAchievement
    {
        public int UserId { get; set; }
        public string AchievementKey { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public int TargetValue { get; set; }
        public int CurrentValue { get; set; }
        public int IsUnlocked { get; set; }
        public DateTime? UnlockedAt { get; set; }
    }
}
