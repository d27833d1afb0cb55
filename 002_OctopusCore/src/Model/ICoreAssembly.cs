namespace Octopus.Core.Model
{
    /// <summary>
    /// Marks this assembly, so registrations can find it through typeof(ICoreAssembly).Assembly.
    /// </summary>
    public interface ICoreAssembly
    {
    }
}
