/*
 * Pairs a value of any type with a list of achievement definitions.
 */
using System.Collections.Generic;

namespace ProofreadingApp.Models
{
    public class AchievementResult<T>
    {
        public T Value { get; set; }
        public List<AchievementMaster> NewAchievements { get; set; }
    }
}
