/*
 * Extends step ownership with process elements and template usages, which can be added and then
 * read back in order, plus the process's validation result.
 */
using System.Collections.Generic;
using FluentValidation.Results;

namespace Octopus.Core.Model.Projects
{
    public interface IHaveOrderedProcessElements : IHaveSteps
    {
        IReadOnlyList<ProcessTemplateUsage> ProcessTemplateUsages { get; }
        IReadOnlyList<IProcessElement> GetOrderedProcessElements();
        void AddProcessElements(IEnumerable<IProcessElement> processElements);
        void AddProcessTemplateUsage(ProcessTemplateUsage processTemplateUsage);
        ValidationResult ValidationResult { get; }
    }
}
