/*
 * Internal contract, having no access modifier, that lets an object replace its process id.
 */
namespace Octopus.Core.Model.ProjectTemplates;

interface ICanChangeProjectTemplateDeploymentProcessId
{
    void ChangeId(ProjectTemplateDeploymentProcessIdentifier id);
}
