/*
 * Plain data holder for an achievement definition, with an integer target value and no validation.
 */
namespace ProofreadingApp.Models
{
    public class AchievementMaster
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public int TargetValue { get; set; }
    }
}
