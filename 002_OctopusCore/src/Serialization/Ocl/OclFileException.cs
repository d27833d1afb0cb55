/*
 * An exception that ties an OCL error to a file name, keeping the OclException both as
 * InnerException and as a typed property.
 */
using Octopus.Ocl;

namespace Octopus.Core.Serialization.Ocl
{
    public class OclFileException : Exception
    {
        public OclFileException(string message, string fileName, OclException innerException)
            : base(message, innerException)
        {
            InnerOclException = innerException;
            FileName = fileName;
        }

        public OclException InnerOclException { get; }

        public string FileName { get; }
    }
}
