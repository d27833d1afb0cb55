/*
 * Annotation names for table and query hints, built from one prefix. For example, TableHints is
 * Octo:Relational.TableHints.
 */
namespace Octopus.Core.Persistence.Database.Functions;

public static class EfAnnotationNames
{
    const string Prefix = "Octo:Relational";
    public const string TableHints = Prefix + ".TableHints";
    public const string QueryHints = Prefix + ".QueryHints";
}
