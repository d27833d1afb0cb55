/*
 * Records naming a query hint; Recompile is one shared instance carrying "RECOMPILE".
 */
namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public abstract record QueryHint(string Value)
{
    public record RecompileHint() : QueryHint("RECOMPILE");
    
    public static RecompileHint Recompile { get; } = new();
}
