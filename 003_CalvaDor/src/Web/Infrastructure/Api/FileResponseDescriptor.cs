namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    /// A response descriptor for replies which simply return a file from the
    /// file system using <see cref="FileResponder{TImplementation}"/>
    /// </summary>
    /// <typeparam name="TActionResponder">The concrete FileResponder type</typeparam>
    public class FileResponseDescriptor<TActionResponder> : ResponseDescriptor where TActionResponder : FileResponder<TActionResponder>
    {
        /// <summary>
        /// Creates a new <see cref="FileResponseDescriptor{TActionResponder}"/>
        /// </summary>
        public FileResponseDescriptor() : base(typeof(TActionResponder))
        {
        }
    }
}
