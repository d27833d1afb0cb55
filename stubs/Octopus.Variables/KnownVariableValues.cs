// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// Values the program's files write into known variables; the script sources are the ones its
    /// step properties hold ("Package", "GitRepository").
    /// </summary>
    public static class KnownVariableValues
    {
        public static class Action
        {
            public static class Script
            {
                public static class ScriptSource
                {
                    public const string Package = "Package";
                    public const string GitRepository = "GitRepository";
                }
            }
        }
    }
}
