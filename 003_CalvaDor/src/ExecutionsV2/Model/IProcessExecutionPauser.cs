/*
 * Declares a pause request and a property that reports whether the execution is paused.
 */
namespace CalvaDor.ExecutionsV2.Model;

public interface IProcessExecutionPauser
{
    void Pause();
    bool IsPaused { get; }
}
