/*
 * Checks that a restriction can be resolved for every document type. It finds candidate types by
 * reflection over the registered assemblies and, inside a child lifetime scope, tries to resolve
 * each one. Every failure is collected, and a single exception is thrown naming all the failing
 * types.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Octopus.Data.Model;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionsValidator : IRestrictionsValidator
    {
        private readonly ILifetimeScope scope;

        /// <summary>
        /// Candidates implement IId but not IResource. Interfaces are excluded, but abstract
        /// classes are not.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Type> AllDocumentTypes
            => RestrictionsModule.AssembliesThatProvideDocumentTypes.SelectMany(a => a.GetTypes())
                .Where(t =>
                    typeof(IId).IsAssignableFrom(t) &&
                    !typeof(IResource).IsAssignableFrom(t) &&
                    !t.IsInterface
                );

        public RestrictionsValidator(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public void ValidateRestrictions()
        {
            // This child scope is disposed when the check ends, which releases anything resolved
            // during it.
            using (var scope = this.scope.BeginLifetimeScope())
            {
                var restrictionsResolver = scope.Resolve<ITypeRestrictionResolver>();

                // Each type's exception is caught and paired with the type, so one bad type does
                // not stop the others from being checked. ToArray runs the resolution once, inside
                // the scope, before Any and Select read it.
                var restrictionResolveErrors = AllDocumentTypes.Select(
                    documentType =>
                    {
                        try
                        {
                            restrictionsResolver.Resolve<IId>(documentType);
                            return (documentType, (Exception)null);
                        }
                        catch (Exception ex)
                        {
                            return (documentType, ex);
                        }
                    }).Where(r => r.Item2 != null).ToArray();

                // The exception carries the types only; the caught exceptions themselves are
                // discarded.
                if (restrictionResolveErrors.Any())
                    throw new MissingOrInvalidRestrictionRegistration(restrictionResolveErrors.Select(r => r.Item1).ToArray());
            }
        }
    }

    public class MissingOrInvalidRestrictionRegistration : Exception
    {
        /// <summary>
        /// The message joins the short names of the types with commas.
        /// </summary>
        public MissingOrInvalidRestrictionRegistration(System.Collections.Generic.IEnumerable<Type> documentTypes) : base(
                "Restrictions are invalid or missing for documents " + string.Join(", ", documentTypes.Select(t => t.Name)) + ". " +
                $"Ensure that you have subclassed {typeof(DocumentRestrictions<>).Name} for these document types, and that all of the restrictions can be resolved from Autofac."
            )
        {
        }
    }
}
