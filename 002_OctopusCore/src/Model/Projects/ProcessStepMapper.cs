/*
 * Converts a process template usage into a deployment step with one action of the process template
 * action type, converts such a step back into a usage, and builds the same step shape from the API
 * resource form. Step and action both take the usage's Id, Name and Slug. Each parameter becomes
 * an action property keyed by its name. Package and project parameters also add package references
 * whose Name is that same parameter name, and the reverse mapping relies on this to tell parameter
 * kinds apart.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    public static class ProcessStepMapper
    {
        /// <summary>
        /// Parameter kinds are written in a fixed order: string, sensitive, package, then project.
        /// All of them share action.Properties keyed by name, so a later kind overwrites an earlier
        /// one that has the same name.
        /// </summary>
        public static DeploymentStep MapProcessTemplateUsageToDeploymentStep(ProcessTemplateUsage processTemplateUsage)
        {
            var process = new DeploymentStep
            {
                Id = processTemplateUsage.Id,
                Name = processTemplateUsage.Name,
            };

            process.ChangeSlug(processTemplateUsage.Slug);

            var action = new DeploymentAction()
            {
                Id = processTemplateUsage.Id,
                Name = processTemplateUsage.Name,
                ActionType = SpecialVariables.Action.ProcessTemplate.ActionTypeName
            };
            action.ChangeSlug(processTemplateUsage.Slug);

            foreach (var parameterValue in processTemplateUsage.ParameterValues)
            {
                action.Properties[parameterValue.Name] = new PropertyValue(parameterValue.Value);
            }

            foreach (var parameterValue in processTemplateUsage.SensitiveParameterValues)
            {
                // The PropertyValue is stored as it is, with its sensitive flag intact. The
                // reverse mapping checks IsSensitive to put the value back into
                // SensitiveParameterValues.
                action.Properties[parameterValue.Name] = parameterValue.Value;
            }

            foreach (var parameterValue in processTemplateUsage.PackageParameterValues)
            {
                var value = new PackageParameterPropertyValue(parameterValue.PackageId, parameterValue.Feed.Value);
                // The property holds JSON of the package id and the feed value.
                // MapProcessTemplateStepToProcessTemplateUsage deserializes it into
                // PackageParameterPropertyValue, so the two sides must keep the same shape.
                action.Properties[parameterValue.Name] = new PropertyValue(JsonConvert.SerializeObject(value));

                // The reference id is the usage Id, "-" and the parameter name; for example, usage
                // "u1" with parameter "App" gives "u1-App". The version is kept only on the
                // reference, not in the JSON property.
                var packageReference = new PackageReference(processTemplateUsage.Id + "-" + parameterValue.Name,
                    parameterValue.Name,
                    parameterValue.PackageId,
                    parameterValue.Feed,
                    "")
                {
                    Version = parameterValue.Version
                };
                // Tags the reference with the parameter it belongs to and with the "deferred"
                // selection mode, using reserved special-variable property names.
                packageReference.WithProperty(SpecialVariables.Action.Package.PackageParameterName, parameterValue.Name);
                packageReference.WithProperty(SpecialVariables.Action.Package.PackageSelectionMode, "deferred");
                action.Packages.Add(packageReference);
            }

            // Project parameters need to be stored as packages with special variables so it supports variables
            foreach (var parameterValue in processTemplateUsage.ProjectParameterValues)
            {
                action.Properties[parameterValue.Name] = new PropertyValue(parameterValue.Value);

                // The package id is a variable expression. The triple braces in the interpolated
                // string produce one literal brace pair, so parameter "Db" gives "#{Db}". The
                // reference points at the built-in releases feed and is given "NotAcquired" as its
                // fifth argument.
                var packageReference = new PackageReference(processTemplateUsage.Id + "-" + parameterValue.Name,
                    parameterValue.Name,
                    $"#{{{parameterValue.Name}}}",
                    FeedIdOrNameExtensionMethods.ToFeedIdOrName("feeds-builtin-releases"),
                        // The existing release packages will have the version selected
                    "NotAcquired");
                // The reverse mapping looks for this marker and sends the value to
                // ProjectParameterValues instead of parsing it as package JSON.
                packageReference.WithProperty("IsProjectParameterPackage", "true");
                action.Packages.Add(packageReference);
            }   

            // The template slug and version mask are stored under reserved property names. The
            // reverse mapping reads them back through GetProcessTemplateSlug and
            // GetProcessTemplateVersionMask on the step.
            action.Properties[SpecialVariables.Action.ProcessTemplate.ProcessTemplateSlug] =
                new PropertyValue(processTemplateUsage.ProcessTemplateSlug);
            action.Properties[SpecialVariables.Action.ProcessTemplate.ProcessTemplateVersionMask] =
                new PropertyValue(processTemplateUsage.UpgradeConstraint.VersionMask);
            action.IsDisabled = processTemplateUsage.IsDisabled;
            process.Actions.Add(action);

            return process;
        }

        /// <summary>
        /// Rebuilds a usage from a step made by the forward mapping, sorting each named property
        /// into one of the four parameter lists. A property is treated as a package or project
        /// parameter if a package reference has its name. Otherwise it is treated as sensitive or
        /// plain string, depending on its IsSensitive flag.
        /// </summary>
        public static ProcessTemplateUsage MapProcessTemplateStepToProcessTemplateUsage(DeploymentStep step)
        {
            // SingleOrDefault throws if the step has more than one action. If it has none, it
            // returns null, which is reported below as a DomainException.
            var action = step.Actions.SingleOrDefault();
            if (action == null)
            {
                throw new DomainException($"Process template step '{step.Name}' does not have an action defined. Process template steps must have a single action.");
            }

            // Id, Name, Slug and the disabled flag are taken from the action, not from the step.
            var processTemplateUsage = new ProcessTemplateUsage(
                action.Id,
                action.Name,
                action.Slug,
                step.GetProcessTemplateSlug(),
                step.GetProcessTemplateVersionMask(),
                action.IsDisabled);

            var parameterValues = step.GetProcessTemplateParameterValues();
            var packageReferences = step.GetProcessTemplatePackageReferences();
            foreach (var parameterValue in parameterValues)
            {
                // Each check scans the whole reference list. If the names match, the value is a
                // package or project parameter and never reaches the sensitive or string branches.
                if (packageReferences.Select(p => p.Name).Contains(parameterValue.Key))
                {
                    // Single throws if two references share the parameter's name.
                    var packageReference = packageReferences.Single(p => p.Name == parameterValue.Key);
                    
                    // If the package reference is for a project parameter, we add it as a project parameter value
                    if (packageReference.Properties?.ContainsKey("IsProjectParameterPackage") == true)
                    {
                        // A project parameter keeps the raw property string, which is the value
                        // the forward mapping wrote, not the "#{Name}" package id.
                        processTemplateUsage.AddProjectParameterValue(new ProjectParameterValue(parameterValue.Key, parameterValue.Value.Value));
                        continue;
                    }

                    // The version comes from the package reference, because the JSON property only
                    // holds the package id and the feed.
                    var version = packageReference.Version;
                    // JSON text "null" deserializes to null, which the check below rejects.
                    // Malformed JSON throws from Newtonsoft instead.
                    var propertyValue = JsonConvert.DeserializeObject<PackageParameterPropertyValue>(parameterValue.Value.Value);

                    if (propertyValue == null)
                    {
                        throw new DomainException($"The package parameter property value for '{parameterValue.Key}' in step '{step.Name}' is not valid.");
                    }

                    processTemplateUsage.AddPackageParameterValue(new PackageParameterValue(parameterValue.Key,
                        propertyValue.PackageId,
                        propertyValue.FeedId.ToFeedIdOrName(),
                        version));
                    continue;
                }

                // The whole PropertyValue is passed on, because the SensitiveParameterValue
                // constructor rejects values that are not sensitive.
                if (parameterValue.Value.IsSensitive)
                {
                    processTemplateUsage.AddSensitiveParameterValue(new SensitiveParameterValue(parameterValue.Key, parameterValue.Value));
                    continue;
                }

                processTemplateUsage.AddParameterValue(new StringParameterValue(parameterValue.Key, parameterValue.Value.Value));
            }

            return processTemplateUsage;
        }

        /// <summary>
        /// Resource-level counterpart of MapProcessTemplateUsageToDeploymentStep. Here all
        /// parameter kinds arrive in one ParameterValues collection and are dispatched by pattern
        /// matching on their runtime type. Property names, reference ids, markers and the reserved
        /// slug and mask properties follow the same rules as the domain mapping.
        /// </summary>
        public static DeploymentStepResource MapProcessTemplateUsageResourceToDeploymentStepResource(Octopus.Core.Features.Projects.MessageContracts.ProcessTemplateUsageResource processTemplateUsage)
        {
            var processStepResource = new DeploymentStepResource
            {
                Id = processTemplateUsage.Id,
                Name = processTemplateUsage.Name,
                Slug = processTemplateUsage.Slug,
            };

            var actionResource = new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource
            {
                Id = processTemplateUsage.Id,
                Name = processTemplateUsage.Name,
                Slug = processTemplateUsage.Slug,
                ActionType = SpecialVariables.Action.ProcessTemplate.ActionTypeName,
                IsDisabled = processTemplateUsage.IsDisabled
            };

            foreach (var parameterValue in processTemplateUsage.ParameterValues)
            {
                // Cases are tested from top to bottom, so a more derived resource type has to come
                // before any base type it inherits from. A value that matches no case is skipped.
                switch (parameterValue)
                {
                    case Octopus.Core.Features.Projects.MessageContracts.ProcessTemplateUsagePackageParameterValueResource packageParameterValue:
                    {
                        var propertyValue = new PackageParameterPropertyValue(packageParameterValue.PackageId, packageParameterValue.Feed.Value);
                        actionResource.Properties[packageParameterValue.Name] = new CalvaDor.MessageContracts.PropertyValueResource(JsonConvert.SerializeObject(propertyValue));

                        var packageReference = new CalvaDor.MessageContracts.PackageReferenceResource(processTemplateUsage.Id + "-" + packageParameterValue.Name, 
                            packageParameterValue.Name,
                            packageParameterValue.PackageId,
                            packageParameterValue.Feed,
                            "")
                        {
                            Version = packageParameterValue.Version
                        };
                        packageReference.Properties[SpecialVariables.Action.Package.PackageParameterName] = packageParameterValue.Name;
                        packageReference.Properties[SpecialVariables.Action.Package.PackageSelectionMode] = "deferred";
                        actionResource.Packages.Add(packageReference);
                        break;
                    }
                    case Octopus.Core.Features.Projects.MessageContracts.ProcessTemplateUsageSensitiveParameterValueResource sensitiveParameterValue:
                        // The sensitive value is assigned directly, with no wrapping in a new
                        // PropertyValueResource.
                        actionResource.Properties[sensitiveParameterValue.Name] = sensitiveParameterValue.Value;
                        break;
                    case Octopus.Core.Features.Projects.MessageContracts.ProcessTemplateUsageParameterValueResource parameterValueResource:
                    {
                        // Only the Project type gets the placeholder package reference. Every
                        // other type becomes a plain property.
                        if (parameterValueResource.Type == Octopus.Core.Features.Projects.MessageContracts.ProcessTemplateUsageParameterValueType.Project)
                        {
                            // Project parameters need to be stored as packages with special variables
                            actionResource.Properties[parameterValueResource.Name] = new CalvaDor.MessageContracts.PropertyValueResource(parameterValueResource.Value);

                            var packageReference = new CalvaDor.MessageContracts.PackageReferenceResource(
                                processTemplateUsage.Id + "-" + parameterValueResource.Name,
                                parameterValueResource.Name,
                                $"#{{{parameterValueResource.Name}}}",
                                FeedIdOrNameExtensionMethods.ToFeedIdOrName("feeds-builtin-releases"), // The existing release packages will have the version selected
                                "NotAcquired");
                            packageReference.Properties["IsProjectParameterPackage"] = "true";
                            actionResource.Packages.Add(packageReference);
                        }
                        else
                        {
                            actionResource.Properties[parameterValueResource.Name] = new CalvaDor.MessageContracts.PropertyValueResource(parameterValueResource.Value);
                        }
                        break;
                    }
                }
            }

            actionResource.Properties[SpecialVariables.Action.ProcessTemplate.ProcessTemplateSlug] =
                new CalvaDor.MessageContracts.PropertyValueResource(processTemplateUsage.ProcessTemplateSlug);
            actionResource.Properties[SpecialVariables.Action.ProcessTemplate.ProcessTemplateVersionMask] =
                new CalvaDor.MessageContracts.PropertyValueResource(processTemplateUsage.UpgradeConstraint.VersionMask);
            processStepResource.Actions.Add(actionResource);
            
            return processStepResource;
        }
    }
}
