/*
 * Ties an object to one project through a settable id.
 */
namespace Octopus.Core.Model.Security
{
    public interface IRegardingProject
    {
        string ProjectId { get; set; }
    }
}
