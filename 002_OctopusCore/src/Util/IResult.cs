namespace Octopus.Core.Util
{
    /// <summary>
    /// The outcome of a check or step: a success, or a failure with its error messages.
    /// </summary>
    public interface IResult
    {
        bool WasSuccessful { get; }
        string[] Errors { get; }
        string ErrorString { get; }
    }
}
