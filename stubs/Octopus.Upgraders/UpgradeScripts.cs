// Stand-in for the Octopus.Upgraders library (outside code that no registry here serves): the code upgrade script types, written from this program's calls.
using Autofac;
using DbUp.Engine;

namespace Octopus.Upgraders;

/// <summary>
/// An upgrade script written as a class: DbUp runs its Contents as T-SQL and journals it under its
/// Name, which carries no .cs or .sql ending (the upgrader tells such entries apart by that).
/// </summary>
public abstract class UpgradeScript : SqlScript
{
    protected UpgradeScript(string name, string contents)
        : base(name, contents)
    {
    }
}

/// <summary>
/// A DbUp script provider that can also hand out the script that builds a fresh database in one go
/// (null when it has none).
/// </summary>
public interface IUpgradeScriptProvider : IScriptProvider
{
    string? GetFastInitScript();
}

/// <summary>
/// Compares the database's upgrade history with the upgrade scripts this build knows.
/// </summary>
public class SchemaVersionsValidator
{
    /// <summary>
    /// Throws when the history holds a code script name that none of the known scripts carries:
    /// the database was then upgraded by a build this one does not know (a newer one).
    /// </summary>
    public void ThrowIfSchemaUnexpected(IReadOnlyCollection<UpgradeScript> knownScripts, IReadOnlyCollection<string> executedScriptNames)
    {
        var known = new HashSet<string>(knownScripts.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        var unknown = executedScriptNames.Where(n => !known.Contains(n)).ToArray();
        if (unknown.Length > 0)
            throw new InvalidOperationException(
                "The database schema upgrade history holds scripts that this version does not know: " + string.Join(", ", unknown) +
                ". The database was probably upgraded by a newer version; run that version or restore a backup taken before the upgrade.");
    }
}

/// <summary>
/// Registers the services of this library.
/// </summary>
public class UpgradersModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SchemaVersionsValidator>().AsSelf().SingleInstance();
    }
}
