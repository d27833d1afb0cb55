/*
 * Wraps a string as a distinct type for server task approval identifiers.
 */
using Octopus.TinyTypes;
namespace Octopus.Core.Model.ServerTaskApproval;

public class ServerTaskApprovalId : CaseInsensitiveStringTinyType
{
    public ServerTaskApprovalId(string value) : base(value)
    {
    }
}
