/*
 * Holds a user id, email, first and last names, and an Enabled flag that defaults to true.
 */
namespace MelriVik.GoCurrent.Common.Models
{
    public class UserDto
    {
        public string UserId { get; set; }

        public string Email { get; set; }

        public bool Enabled { get; set; } = true;

        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Joins with one space even when a name is missing: FirstName "A" with a null LastName
        /// gives "A ".
        /// </summary>
        public string FullName => FirstName + " " + LastName;
    }
}
