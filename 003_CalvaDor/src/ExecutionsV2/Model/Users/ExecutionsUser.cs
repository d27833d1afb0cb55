/*
 * Holds a user's id, username, display name and email address, all set once at construction; both
 * constructors are private, so code outside the class builds instances only through Create.
 */
namespace CalvaDor.ExecutionsV2.Model.Users
{

    public class ExecutionsUser
    {
        public string Id { get; private set; }

        public string Username { get; private set; }

        public string DisplayName { get; private set; }

        public string EmailAddress { get; private set; }

        /// <summary>
        /// Defaults the id and username to empty strings but leaves the display name and email
        /// null, so readers of such an instance must allow for nulls in those two.
        /// </summary>
        ExecutionsUser() : this(string.Empty, string.Empty, null, null)
        {
        }

        ExecutionsUser(string id, string username, string displayName, string emailAddress)
        {
            Id = id;
            Username = username;
            DisplayName = displayName;
            EmailAddress = emailAddress;
        }

        public static ExecutionsUser Create(string id, string username, string displayName, string emailAddress) =>
            new(id, username, displayName, emailAddress);
    }
}
