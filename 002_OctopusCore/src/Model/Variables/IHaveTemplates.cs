/*
 * A document holding action template parameters that are read-only from outside and replaced as a
 * whole through ChangeTemplates.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Variables
{
    public interface IHaveTemplates :IDocument
    {
        IReadOnlyList<ActionTemplateParameter> Templates { get; }

        void ChangeTemplates(IReadOnlyList<ActionTemplateParameter> newTemplates);
    }
}
