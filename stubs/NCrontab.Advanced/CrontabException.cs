// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
namespace NCrontab.Advanced.Exceptions;

/// <summary>A cron string that cannot be parsed.</summary>
public class CrontabException : Exception
{
    public CrontabException(string message) : base(message)
    {
    }
}
