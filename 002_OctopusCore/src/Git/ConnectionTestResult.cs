/*
 * Empty abstract base; each connection test outcome is one of its subclasses.
 */
namespace Octopus.Core.Git
{
    public abstract class ConnectionTestResult
    {
    }
}
