/*
 * An exception that collects per-file OCL load errors together with a list of compliance policies.
 * Its message starts with a header line, followed by one line per error in the form "name.ocl:
 * message". For example, two failures produce three lines, and an empty list gives only the
 * header.
 */
using Octopus.Core.Model.CompliancePolicies;

namespace Octopus.Core.Serialization.Ocl
{
    public class CompliancePolicyOclFileException : Exception
    {
        public IReadOnlyList<CompliancePolicyExceptionWithFileInfo> Exceptions { get; private set; }
        
        public IReadOnlyList<CompliancePolicy> Policies { get; private set; }

        public CompliancePolicyOclFileException(IReadOnlyList<CompliancePolicyExceptionWithFileInfo> exceptions, IReadOnlyList<CompliancePolicy> policies)
            : base(CreateCombinedMessage(exceptions))
        {
            Exceptions = exceptions;
            Policies = policies;
        }

        static string CreateCombinedMessage(IEnumerable<CompliancePolicyExceptionWithFileInfo> exceptions)
        {
            return "Error loading the following OCL files:\n" + string.Join("\n", exceptions.Select(e => e.FileInfo.Name + ": " + e.Exception.Message));
        }
    }
    
    public class CompliancePolicyExceptionWithFileInfo
    {
        public CompliancePolicyExceptionWithFileInfo(Exception exception, OclFileInfo fileInfo)
        {
            Exception = exception;
            FileInfo = fileInfo;
        }

        public Exception Exception { get; private set; }

        public OclFileInfo FileInfo { get; private set; }
    }
}
