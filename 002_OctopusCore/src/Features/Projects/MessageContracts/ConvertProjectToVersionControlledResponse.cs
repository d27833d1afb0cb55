/*
 * Response type with no properties, paired with the version-control conversion command.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class ConvertProjectToVersionControlledResponse
{
    public ConvertProjectToVersionControlledResponse() { }
}
