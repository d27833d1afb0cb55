namespace CalvaDor.Extensibility.Web.Api
{
    /// <summary>
    /// The body of an API error reply: the message, the individual errors, help text and link, the
    /// full exception for those allowed to see it, and any extra details.
    /// </summary>
    public class Error
    {
        public Error(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; set; }

        public string? FullException { get; set; }

        public string[]? Errors { get; set; }

        public string[]? ParsedHelpLinks { get; set; }

        public string? HelpText { get; set; }

        public string? HelpLink { get; set; }

        public object? Details { get; set; }
    }
}
