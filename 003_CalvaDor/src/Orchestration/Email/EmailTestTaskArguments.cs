/*
 * Holds the email address an email test task runs with, fixed when the object is constructed.
 */
namespace CalvaDor.Orchestration.Email
{
    public class EmailTestTaskArguments
    {
        public EmailTestTaskArguments(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        public string EmailAddress { get; }
    }
}
