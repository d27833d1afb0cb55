/*
 * Validates a Kubernetes endpoint with three rules: a usable cluster URL, some credential, and a
 * well-formed namespace.
 */
using System;
using System.Text.RegularExpressions;
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources;

namespace Octopus.Core.Validation
{
    public class KubernetesEndpointValidator : AbstractValidator<KubernetesEndpoint>
    {
        private readonly Regex NamespaceRegex;

        public KubernetesEndpointValidator()
        {
            // Lowercase letters, digits and hyphens, neither first nor last a hyphen: "my-ns"
            // matches, "-ns" and "My" do not.
            NamespaceRegex = new Regex("^[a-z0-9]([-a-z0-9]*[a-z0-9])?$");

            // Endpoints using Azure authentication skip the URL check; every other endpoint needs
            // an absolute URI, so "mycluster" without a scheme fails.
            RuleFor(p => p)
                .Must(p => p.Authentication?.AuthenticationType == MultipleAccountType.KubernetesAzure.ToString()
                           || Uri.TryCreate(p.ClusterUrl, UriKind.Absolute, out _))
                .WithMessage("The cluster URL must be a valid URL e.g. https://mycluster");

            // Passes when the authentication is a standard account with a non-blank account id, or
            // a certificate authentication with a non-blank client certificate; otherwise it
            // fails, including when Authentication is null.
            RuleFor(p => p)
                .Must(p => !String.IsNullOrWhiteSpace(p.Authentication is KubernetesStandardAccountAuthentication standardAccount ? standardAccount.AccountId : null)
                                || !String.IsNullOrWhiteSpace(p.Authentication is KubernetesCertificateAuthentication certificate ? certificate.ClientCertificate : null))
                .WithMessage("Account or certificate must be defined");

            RuleFor(p => p.Namespace)
                .Must(n => string.IsNullOrWhiteSpace(n) || NamespaceRegex.IsMatch(n))
                .WithMessage("Namespace must consist of lower case alphanumeric characters or '-', and must start and end with an alphanumeric character");
        }
    }
}
