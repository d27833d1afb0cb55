namespace Octopus.Core.Model.Variables
{
    /// <summary>
    /// Something that owns a variable set: a project, a library variable set, or an execution
    /// with its manifest variables. Callers tell the owners apart by their type.
    /// </summary>
    public interface IHaveVariables
    {
    }
}
