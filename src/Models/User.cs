/*
 * Plain data holder for a user: name, role, e-mail, login id, password and BacklogUserId are
 * strings, only Id is an int.
 */
namespace ProofreadingApp.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Role { get; set; }
        public string Email { get; set; }
        public string LoginId { get; set; }
        public string Password { get; set; }
        public string BacklogUserId { get; set; }
    }
}
