/*
 * Pairs one exception with the OCL file that raised it, so a combined failure can report each file
 * by name.
 */
using System;

namespace Octopus.Core.Serialization.Ocl
{
    public class ProcessTemplateExceptionWithFileInfo
    {
        public ProcessTemplateExceptionWithFileInfo(Exception exception, OclFileInfo fileInfo)
        {
            Exception = exception;
            FileInfo = fileInfo;
        }

        public Exception Exception { get; private set; }
        public OclFileInfo FileInfo { get; private set; }
    }
}
