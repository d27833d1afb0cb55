// Stand-in for the Octopus.Configuration library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Configuration.Util;

/// <summary>Where a development run of the program finds its settings outside an instance.</summary>
public static class DevelopmentPaths
{
    const string EnvFileName = ".env";

    /// <summary>
    /// The ".env" files of the program's folder and of every folder above it (a development checkout
    /// keeps them at its root), outermost first, so that the file nearest the program is loaded last
    /// and its values win.
    /// </summary>
    public static string[] GetGlobalEnvFilePaths()
    {
        var paths = new List<string>();
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var path = Path.Combine(directory.FullName, EnvFileName);
            if (File.Exists(path))
                paths.Add(path);
        }

        paths.Reverse();
        return paths.ToArray();
    }
}
