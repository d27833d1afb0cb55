/*
 * Converts paths between forms relative to home and absolute forms.
 */
namespace Octopus.Core.Util
{
    public interface IHomeDirectoryPathConverter
    {
        string MakeRelativeToHome(string path);
        string MakeAbsolute(string path);
    }
}
