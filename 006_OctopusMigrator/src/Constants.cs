/*
 * Shared naming values: the separator used inside file names and three special script file names.
 */
namespace Octopus.Migrator
{
    public class Constants
    {
        public const string FileNameSeperator = " - ";

        public readonly string[] SpecialScriptFileNames = new[]
        {
            "Predeploy",
            "Deploy",
            "Postdeploy"
        };
    }
}
