/*
 * Case-insensitive string identifier type for project intents, marked as an id.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Contracts;

public class ProjectIntentsId(string value)
    : CaseInsensitiveStringTinyType(value), IIdTinyType
{
}
