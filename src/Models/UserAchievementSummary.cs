/*
 * Groups a user's id and name with a list of their earned achievements.
 */
using System.Collections.Generic;

namespace ProofreadingApp.Models
{
    public class UserAchievementSummary
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public List<UserAchievement> EarnedAchievements { get; set; }
    }
}
