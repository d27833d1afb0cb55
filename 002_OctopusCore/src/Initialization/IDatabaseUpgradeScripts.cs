/*
 * Declares the script providers for each upgrade phase; the fast init script defaults to null, so
 * implementers may leave it out.
 */
using DbUp.Engine;

namespace Octopus.Core.Initialization
{
    public interface IDatabaseUpgradeScripts
    {
        IScriptProvider PreUpgradeScripts { get; }
        IScriptProvider SchemaUpgradeScripts { get; }
        IScriptProvider PostUpgradeScripts { get; }
        IScriptProvider AlwaysRunPostUpgradeScripts { get; }
        IScriptProvider AlwaysRunPreUpgradeScripts { get; }
        
        public string? GetFastInitScript() => null;
    }
}
