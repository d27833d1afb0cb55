/*
 * An empty arguments class with no fields, properties or methods.
 */
namespace CalvaDor.Orchestration.ServerTasks.Spaces
{
    public class DeleteSpacesTaskArguments
    {
    }
}
