using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// Sets the Id of a VariableDeclaration read from OCL, whose setter is private, through
    /// reflection, as the other OCL SetId methods do.
    /// </summary>
    public static class VariableDeclarationOclExtensionMethods
    {
        public static void SetId(this VariableDeclaration variableDeclaration, string id)
        {
            var prop = variableDeclaration.GetType().GetProperty(nameof(VariableDeclaration.Id))!;
            prop.SetValue(variableDeclaration, id);
        }
    }
}
