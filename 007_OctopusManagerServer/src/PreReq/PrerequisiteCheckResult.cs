namespace Octopus.Manager.Server.PreReq
{
    /// <summary>
    /// The outcome of one prerequisite check; a failure may name a command that fixes it, a help link
    /// and the output of the command that found the problem.
    /// </summary>
    public class PrerequisiteCheckResult
    {
        PrerequisiteCheckResult(bool success, string? message, string? commandLineSolution, string? helpLink, string? helpLinkText, string? commandLineOutput)
        {
            Success = success;
            Message = message;
            CommandLineSolution = commandLineSolution;
            HelpLink = helpLink;
            HelpLinkText = helpLinkText;
            CommandLineOutput = commandLineOutput;
        }

        public bool Success { get; }
        public string? Message { get; }
        public string? CommandLineSolution { get; }
        public string? HelpLink { get; }
        public string? HelpLinkText { get; }
        public string? CommandLineOutput { get; }

        public static PrerequisiteCheckResult Successful()
        {
            return new PrerequisiteCheckResult(true, null, null, null, null, null);
        }

        public static PrerequisiteCheckResult Failed(string message, string? commandLineSolution = null, string? helpLink = null, string? helpLinkText = null, string? commandLineOutput = null)
        {
            return new PrerequisiteCheckResult(false, message, commandLineSolution, helpLink, helpLinkText, commandLineOutput);
        }
    }
}
