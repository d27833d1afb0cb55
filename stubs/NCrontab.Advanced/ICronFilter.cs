// Stand-in for the NCrontab.Advanced library (outside code that no registry here serves): written from this program's calls.
using NCrontab.Advanced.Enumerations;

namespace NCrontab.Advanced.Interfaces;

/// <summary>One comma-separated part of a cron field; ToString gives it back in cron form.</summary>
public interface ICronFilter
{
    CrontabFieldKind Kind { get; }

    bool IsMatch(DateTime value);
}
