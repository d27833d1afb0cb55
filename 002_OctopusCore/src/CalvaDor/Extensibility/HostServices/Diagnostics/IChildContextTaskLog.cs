namespace CalvaDor.Extensibility.HostServices.Diagnostics;

/// <summary>
/// A task log made by <see cref="ITaskLog.ChildContext"/>: it writes where its parent writes, with
/// more values masked.
/// </summary>
public interface IChildContextTaskLog : ITaskLog
{
}
