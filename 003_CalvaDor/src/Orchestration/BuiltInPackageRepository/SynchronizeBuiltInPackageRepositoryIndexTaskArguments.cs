/*
 * An argument type with no members, so it carries no data for its task.
 */
namespace CalvaDor.Orchestration.BuiltInPackageRepository
{
    public class SynchronizeBuiltInPackageRepositoryIndexTaskArguments
    {
    }
}
