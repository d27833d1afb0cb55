// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables.Special
{
    /// <summary>
    /// A script syntax's name (as stored in the action's Syntax property) and its file extension
    /// (without the dot), for the extensions the program's custom-script property names use.
    /// </summary>
    public sealed class ScriptSyntaxMeta
    {
        public static readonly ScriptSyntaxMeta PowerShell = new(nameof(ScriptSyntax.PowerShell), "ps1");
        public static readonly ScriptSyntaxMeta CSharp = new(nameof(ScriptSyntax.CSharp), "csx");
        public static readonly ScriptSyntaxMeta Bash = new(nameof(ScriptSyntax.Bash), "sh");
        public static readonly ScriptSyntaxMeta FSharp = new(nameof(ScriptSyntax.FSharp), "fsx");
        public static readonly ScriptSyntaxMeta Python = new("Python", "py");

        public static IReadOnlyList<ScriptSyntaxMeta> All { get; } = [PowerShell, CSharp, Bash, FSharp, Python];

        ScriptSyntaxMeta(string name, string extension)
        {
            Name = name;
            Extension = extension;
        }

        public string Name { get; }
        public string Extension { get; }

        /// <summary>Accepts the extension with or without its leading dot; an unknown one gives null.</summary>
        public static ScriptSyntaxMeta? FromExtension(string? extension)
        {
            var bare = extension?.TrimStart('.');
            return All.FirstOrDefault(m => string.Equals(m.Extension, bare, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>An unknown name gives null.</summary>
        public static ScriptSyntaxMeta? FromName(string? name)
            => All.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public override string ToString() => Name;
    }
}
