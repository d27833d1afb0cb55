/*
 * Lets a type add its relationship rules to a given IHaveRelationships builder.
 */
namespace Octopus.Core.Persistence.Indexes
{
    public interface IContributeRelationships
    {
        void ContributeRelationships(IHaveRelationships relationships);
    }
}
