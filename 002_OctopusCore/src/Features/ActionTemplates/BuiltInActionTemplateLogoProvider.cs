/*
 * Serves logo streams for action types. A type known from the injected action definitions gets its
 * embedded logo. Anything else, including a known type without an embedded logo, falls back to the
 * step package store.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Data;

namespace Octopus.Core.Features.ActionTemplates
{
    public class BuiltInActionTemplateLogoProvider : IBuiltInActionTemplateLogoProvider
    {
        readonly HashSet<string> actionTypes;
        readonly IStepPackageStore stepPackageStore;

        public BuiltInActionTemplateLogoProvider(IEnumerable<IDeploymentActionDefinition> actionDefinitions, IStepPackageStore stepPackageStore)
        {
            this.stepPackageStore = stepPackageStore;
            // Built once from the definitions at construction, so the set stays fixed for this
            // instance.
            actionTypes = actionDefinitions.Select(x => x.ActionType).ToHashSet();
        }

        public async Task<IResult<Stream>> GetLogo(string typeOrId, CancellationToken cancellationToken)
        {
            // A failed embedded result is not an ISuccessResult, so the cast yields null and the
            // store is asked with a null version; its result is returned as is, success or
            // failure.
            return GetEmbeddedLogoResourceResult(typeOrId) as ISuccessResult<Stream> ??
                   await stepPackageStore.TryGetLogo(typeOrId, null, cancellationToken);
        }

        public async Task<IResult<Stream>> GetLogoForMajorWithLatestFallback(string typeOrId, int majorVersion, CancellationToken cancellationToken)
        {
            var result = GetEmbeddedLogoResourceResult(typeOrId);

            if (result is ISuccessResult<Stream>)
            {
                return result;
            }

            // Fallback to the latest 
            var latestVersionForMajorVersion = stepPackageStore.TryGetLatestVersionForMajorVersion(typeOrId, majorVersion);
            // If the logo for latestVersionForMajorVersion is not a success, the cast yields null
            // and the null-version lookup's result is returned instead.
            return await stepPackageStore.TryGetLogo(typeOrId, latestVersionForMajorVersion, cancellationToken) as ISuccessResult<Stream>
                ?? await stepPackageStore.TryGetLogo(typeOrId, null, cancellationToken);
        }

        private IResult<Stream> GetEmbeddedLogoResourceResult(string typeOrId)
        {
            // Unknown types fail here without touching embedded resources, which is what sends
            // them to the step package store.
            if (!actionTypes.Contains(typeOrId))
            {
                return Result<Stream>.Failed("The action type $" + typeOrId + " is not a known action type.");
            }

            var logoStream = LogoResources.GetLogoStream(typeOrId);

            if (logoStream == null)
            {
                return Result<Stream>.Failed("Failed to retrieve logo for action type " + typeOrId + ". The type exists, but no logo was found.");
            }

            return Result<Stream>.Success(logoStream);
        }
    }
}
