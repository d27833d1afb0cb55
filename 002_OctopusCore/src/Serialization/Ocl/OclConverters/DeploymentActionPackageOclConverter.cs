/*
 * Builds a DeploymentActionPackage from an OCL body by reading its two attributes directly and
 * passing them to the constructor, then skips the base converter's property assignment so no other
 * field is set from the OCL. Element names come from the OclName attribute on the model's
 * properties, so changing those attributes changes which elements are read.
 */
using Google.Apis.Util;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.CoreUtilities.Extensions;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class DeploymentActionPackageOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(DeploymentActionPackage);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            var block = (OclBody) oclElement;

            // The action reference is required: Single throws when the body has no matching
            // element or more than one, and the cast throws if the matching element is a block
            // rather than an attribute.
            var deploymentActionId = GetDeploymentActionName(block);

            var packageReferenceId = GetDeploymentActionPackage(block);

            return new DeploymentActionPackage(deploymentActionId, packageReferenceId);
        }

        private static PackageReferenceIdOrName GetDeploymentActionPackage(OclBody block)
        {
            var packageOclElementName = typeof(DeploymentActionPackage).GetProperty(nameof(DeploymentActionPackage.PackageReferenceId))!.GetCustomAttribute<OclNameAttribute>().Name;

            // A missing element, an element that is not an attribute, or a blank value all yield
            // null, so the package reference is optional, though SingleOrDefault still throws if
            // the name appears twice.
            var packageRef = block.SingleOrDefault(e => e.Name == packageOclElementName) is OclAttribute feedId
                    ? feedId.Value?.ToString()
                    : null;

            if (!string.IsNullOrWhiteSpace(packageRef))
                return packageRef.ToPackageReferenceIdOrName();

            return null;
        }

        private static DeploymentActionIdOrName GetDeploymentActionName(OclBody block)
        {
            var deploymentActionOclElementName = typeof(DeploymentActionPackage).GetProperty(nameof(DeploymentActionPackage.DeploymentActionId))!.GetCustomAttribute<OclNameAttribute>().Name;
            
            return ((OclAttribute) block.Single(e => e.Name == deploymentActionOclElementName)).Value.ToString()!.ToDeploymentActionIdOrName();
        }

        // The package model does not have an upper case version of the PackageReference id propertry so this will fail in the DefaultOclConverterProperyCache
        // We will just given them their own converters
        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
        }
    }
}
