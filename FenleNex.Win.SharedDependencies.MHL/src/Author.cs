/*
 * Plain data holder for one author's name, email, phone number and role.
 */
namespace FenleNex.Win.SharedDependencies.MHL
{

    public class Author
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Role { get; set; }
    }
}
