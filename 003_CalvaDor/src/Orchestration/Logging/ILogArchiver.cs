/*
 * Decides for each file path whether to archive it, then archives it.
 */
namespace CalvaDor.Orchestration.Logging;

public interface ILogArchiver
{
    bool ShouldArchive(string filePath);
    void Archive(string filePath);
}
