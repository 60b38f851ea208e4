using ProofreadingApp.Data;

namespace ProofreadingApp.Models
{
    /// <summary>
    /// DatabaseHelper's annotation data together with the project it belongs to.
    /// </summary>
    public class Annotation : DatabaseHelper.AnnotationData
    {
        public int ProjectId { get; set; }
    }
}
