/*
 * Addresses one data bus file as "directory/file", for example an hour directory then a GUID.
 */
namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public readonly record struct DataBusKey(DataBusDirectory Directory, string File)
{
    public string FullPath => $"{Directory.Name}/{File}";

    public override string ToString() => FullPath;
}
