/*
 * Pairs a template id string with its PropertyValueResource value.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts;

public interface IHaveTemplateValue
{
    string TemplateId { get; }
    PropertyValueResource Value { get; }
}
