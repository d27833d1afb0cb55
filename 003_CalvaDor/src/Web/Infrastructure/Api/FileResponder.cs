namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    /// A responder for simple endpoints that just return a file.
    /// </summary>
    public abstract class FileResponder<TImplementation> : Responder<FileResponseDescriptor<TImplementation>> where TImplementation : FileResponder<TImplementation>
    {
    }
}
