using System;
using System.IO;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A file uploaded with a command: its name, its length in bytes, and a way to open its contents,
/// which may be opened more than once.
/// </summary>
public class FileUploadRequest
{
    readonly Func<Stream> openStream;

    public FileUploadRequest(Func<Stream> openStream, string filename, long length)
    {
        this.openStream = openStream ?? throw new ArgumentNullException(nameof(openStream));
        Filename = filename;
        Length = length;
    }

    public string Filename { get; }

    public long Length { get; }

    public Stream OpenStream() => openStream();
}
