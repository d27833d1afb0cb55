using Octopus.Core.Extensions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    /// <summary>
    /// Holds the feed store for validation rules that look up feeds.
    /// </summary>
    public class ActionTemplateResourceValidator : IActionTemplateResourceValidator
    {
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;

        public ActionTemplateResourceValidator(IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.feedDocumentStore = feedDocumentStore;
        }
    }
}
