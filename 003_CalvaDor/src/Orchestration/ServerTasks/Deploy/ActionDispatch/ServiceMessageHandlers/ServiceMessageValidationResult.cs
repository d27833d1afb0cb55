using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    /// <summary>
    /// Whether a service message carries what its handler needs; when it does not, the messages say
    /// what is missing (for example "Name is missing").
    /// </summary>
    public class ServiceMessageValidationResult
    {
        ServiceMessageValidationResult(bool isValid, IReadOnlyList<string> messages)
        {
            IsValid = isValid;
            Messages = messages;
        }

        public static ServiceMessageValidationResult Valid { get; } = new(true, []);

        public static ServiceMessageValidationResult Invalid(IEnumerable<string> messages) => new(false, messages.ToList());

        public bool IsValid { get; }

        public IReadOnlyList<string> Messages { get; }
    }
}
