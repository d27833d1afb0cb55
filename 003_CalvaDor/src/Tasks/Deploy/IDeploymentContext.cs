/*
 * Exposes the model objects a deployment uses: deployment, release, project group, retention
 * policy, project, task, environment and machines. It also carries SMTP settings, an Azure
 * certificate and a continuation flag. Three methods resolve machines per step, a feed per package
 * step, and variables by criteria.
 */
namespace CalvaDor.Tasks.Deploy
{
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;
    using Core.Model;
    using Shared.Contracts;

    public interface IDeploymentContext
    {
        Deployment Deployment { get; }
        Release Release { get; }
        ProjectGroup ProjectGroup { get; }
        RetentionPolicy RetentionPolicy { get; }
        Project Project { get; }
        Task Task { get; }
        DeploymentEnvironment Environment { get; }
        IList<Machine> Machines { get; }
        IList<Machine> GetMachines(ITargetMachines step);
        Feed GetFeed(IPackageStep step);
        SmtpConfiguration SmtpConfiguration { get; }
        bool IsContinuation { get; }
        X509Certificate2 AzureCertificate { get; }
        VariableDictionary GatherVariables(VariableCriteria criteria);
    }
}
