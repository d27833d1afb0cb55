/*
 * Variable kinds. The three kinds Certificate, AmazonWebServicesAccount and AzureAccount carry an
 * attribute marking them as referencing other documents.
 */
namespace Octopus.Core.Model.Variables
{
    public enum VariableType
    {
        String,
        Sensitive,

        [VariableTypeReferencesOtherDocuments]
        Certificate,
        [VariableTypeReferencesOtherDocuments]
        AmazonWebServicesAccount,
        [VariableTypeReferencesOtherDocuments]
        AzureAccount
    }
}
