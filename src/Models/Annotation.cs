namespace ProofreadingApp.Models
{
    public class Annotation
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public int PageNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string ReviewStatus { get; set; }
        public string ApprovalStatus { get; set; }
        public int Revision { get; set; }
    }
}
