/*
 * Ties an object to one environment through a settable id.
 */
namespace Octopus.Core.Model.Security
{
    public interface IRegardingEnvironment
    {
        string EnvironmentId { get; set; }
    }
}
