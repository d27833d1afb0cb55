namespace Octopus.Core.Support.Projects;

/// <summary>
/// Column lengths and table names shared by the project document maps; the lengths match the
/// entity type configurations of the same documents.
/// </summary>
public static class DocumentFieldKeys
{
    public const int MaxNameLength = 200;
    public const int MaxActionTypeLength = 50;
    public const int MaxVariableSetIdLength = 150;
    public const int MaxDeployedByLength = 200;
    public const string RelatedDocumentTable = "RelatedDocument";
}
