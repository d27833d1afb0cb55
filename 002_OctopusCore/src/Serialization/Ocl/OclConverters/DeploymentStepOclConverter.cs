/*
 * Validates and converts deployment steps between the object model and OCL blocks, with the step's
 * slug as the block's only label. On write, ConvertInternal checks the slug and name, and
 * GetElements strips the action's name and label when the step has a single action that repeats
 * them. On read, SetProperties restores both before the base class fills the object, and
 * FromElement then copies the slug into Id. The removal and restore helpers are paired, so a step
 * whose lone action shares its name and slug is written compactly and still round-trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class DeploymentStepOclConverter : DefaultBlockOclConverter
    {
        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo, object obj)
        {
            // Both checks run before the base conversion, so a step whose slug or name is empty or
            // whitespace-only produces no block at all.
            var deploymentStep = (DeploymentStep)obj;
            if (string.IsNullOrWhiteSpace(deploymentStep.Slug))
            {
                throw new Exception("The slug of the step must be set");
            }

            if (string.IsNullOrWhiteSpace(deploymentStep.Name))
            {
                throw new Exception("The name of the step must be set");
            }

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        public override bool CanConvert(Type type) => type == typeof(DeploymentStep);

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            var deploymentStep = (DeploymentStep)target;
            // Reading needs exactly one label: step "deploy" { ... } sets the slug to "deploy",
            // while zero or two labels throw. The slug is applied through ChangeSlug, not through
            // a property setter.
            if (block.Labels.Count != 1)
            {
                throw new OclException("The block for a deployment step must contain one label, the slug of the step");
            }

            deploymentStep.ChangeSlug(block.Labels[0]);
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type) => new[]
            {
                typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Slug))
            };

        /// <summary>
        /// Filters the base property list through ShouldSerialize, so Id is never written.
        /// </summary>
        protected override IEnumerable<PropertyInfo> GetProperties(Type type) => base.GetProperties(type)
            .Where(ShouldSerialize);

        public override object? FromElement(OclConversionContext context,
            Type type,
            IOclElement element,
            object? currentValue)
        {
            // Id is not serialised, so once the base conversion is done it is set from the slug; a
            // result that is not a step is returned untouched.
            var converted = base.FromElement(context, type, element, currentValue);
            if (converted is DeploymentStep deploymentStep)
            {
                deploymentStep.Id = deploymentStep.Slug;
            }

            return converted;
        }

        // This is a hack to add the slug and name of the action if the step has one action so that it round trips correctly
        protected override IReadOnlyList<IOclElement> SetProperties(OclConversionContext context,
            IEnumerable<IOclElement> elements,
            object target,
            IReadOnlyList<PropertyInfo> properties)
        {
            // The slug and name are put back on the action block before the base class sets
            // properties, so the action it converts carries what GetElements removed.
            elements = ApplyRedundantActionSlugIfSolitary(context, elements, target);
            elements = ApplyRedundantActionNameIfSolitary(context, elements, target);

            return base.SetProperties(context, elements, target, properties);
        }

        // This is a hack to remove the redundant action name and slug if there is one action and they match the step's
        // name and slug. This makes the description format prettier as well as round-tripping correctly
        // since deserialization will restore the action name and slug.
        protected override IEnumerable<IOclElement> GetElements(object obj, OclConversionContext context)
        {
            var deploymentStep = (DeploymentStep)obj;
            var elements = base.GetElements(obj, context);
            // Example: for slug "deploy", name "Deploy" and one action with the same slug and
            // name, the action block is written with no label and no name attribute.
            elements = RemoveRedundantActionNameIfSolitary(context, deploymentStep, elements);
            elements = RemoveRedundantActionSlugIfSolitary(context, deploymentStep, elements);

            return elements;
        }

        private IEnumerable<IOclElement> ApplyRedundantActionSlugIfSolitary(OclConversionContext context,
            IEnumerable<IOclElement> elements, object target)
        {
            var step = (DeploymentStep)target;
            var actionsProperty = typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Actions)) !;
            var actionBlockName = GetName(context, actionsProperty, null);
            // Cast throws if an element with the actions name is not a block. The label is filled
            // in only when there is exactly one actions block and it has no labels; otherwise the
            // elements pass through as they are.
            var actionsBlocks = elements.Where(e => e.Name == actionBlockName).Cast<OclBlock>().ToList();
            if (actionsBlocks.Count != 1 || actionsBlocks.Single().Labels.Any())
            {
                return elements;
            }

            // Builds a new block with the step's slug appended to its labels, leaving the original
            // block unchanged.
            return elements.Select(element =>
            {
                if (!element.Name.Equals(actionBlockName))
                {
                    return element;
                }

                var block = (OclBlock)element;
                return new OclBlock(block.Name,
                    block.Labels.Append(step.Slug),
                    block.ToList());
            });
        }

        private IEnumerable<IOclElement> RemoveRedundantActionSlugIfSolitary(OclConversionContext context,
            DeploymentStep step, IEnumerable<IOclElement> elements)
        {
            // Only a single action whose slug equals the step's slug loses its label; with two
            // actions, or a differing slug, the label is written.
            if (step.Actions.Count != 1 || step.Slug != step.Actions.Single().Slug)
            {
                return elements;
            }

            var actionsProperty = typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Actions)) !;
            var actionBlockName = GetName(context, actionsProperty, step.Actions.Single());
            // Labels are removed from the existing block in place, and only when the returned
            // sequence is enumerated, since Select is lazy.
            return elements.Select(element =>
                {
                    if (element.Name.Equals(actionBlockName))
                    {
                        ((OclBlock)element).Labels.Remove(step.Slug);
                    }

                    return element;
                }
            );
        }

        private IEnumerable<IOclElement> ApplyRedundantActionNameIfSolitary(OclConversionContext context,
            IEnumerable<IOclElement> elements, object target)
        {
            var actionsProperty = typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Actions))!;
            var actionBlockName = GetName(context, actionsProperty, null);
            var actionsBlocks = elements.Where(e => e.Name == actionBlockName).Cast<OclBlock>().ToList();
            // The name is restored only for exactly one actions block that has no name attribute
            // of its own; an explicit action name in the document is kept.
            if (actionsBlocks.Count != 1)
            {
                return elements;
            }

            var actionsBlock = actionsBlocks.Single();
            var actionNameProperty = typeof(DeploymentAction).GetProperty(nameof(DeploymentAction.Name))!;
            var actionNameAttributeName = GetName(context, actionNameProperty, null);
            var actionNameAttribute =
                actionsBlock.FirstOrDefault(e =>
                    e is OclAttribute && ((OclAttribute)e).Name == actionNameAttributeName);
            if (actionNameAttribute is not null)
            {
                return elements;
            }

            var stepNameProperty = typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Name))!;
            var stepNameAttributeName = GetName(context, stepNameProperty, null);
            // First throws if the step's elements hold no name attribute; otherwise its value
            // becomes the action's name.
            var stepNameAttribute = (OclAttribute?)elements.First(e => e is OclAttribute && ((OclAttribute)e).Name == stepNameAttributeName);
            var stepName = (string?)stepNameAttribute!.Value;
            return elements.Select(element =>
                {
                    if (element.Name.Equals(actionBlockName))
                    {
                        // The attribute is added to the existing block in place when the returned
                        // sequence is enumerated.
                        actionNameAttribute = new OclAttribute(actionNameAttributeName, stepName);
                        ((OclBlock)element).Add(actionNameAttribute);
                    }

                    return element;
                }
            );
        }

        private IEnumerable<IOclElement> RemoveRedundantActionNameIfSolitary(OclConversionContext context,
            DeploymentStep step, IEnumerable<IOclElement> elements)
        {
            // Stripping needs exactly one action whose name equals the step's, e.g. step "Deploy"
            // with action "Deploy"; an action named "Deploy web" keeps its name attribute.
            if (step.Actions.Count != 1)
            {
                return elements;
            }

            var action = step.Actions.Single();
            if (step.Name != action.Name)
            {
                return elements;
            }

            var actionProperty = typeof(DeploymentStep).GetProperty(nameof(DeploymentStep.Actions)) !;
            var actionBlockName = GetName(context, actionProperty, null);
            return elements.Select(element =>
                {
                    if (element.Name.Equals(actionBlockName))
                    {
                        var block = (OclBlock)element;
                        var nameProperty = typeof(DeploymentAction).GetProperty(nameof(DeploymentAction.Name))!;
                        var nameAttributeName = GetName(context, nameProperty, null);
                        var nameAttribute =
                            block.FirstOrDefault(e =>
                                e is OclAttribute && ((OclAttribute)e).Name == nameAttributeName);
                        // A block without a name attribute is returned unchanged.
                        if (nameAttribute is not null)
                        {
                            ((OclBody)element).Remove(nameAttribute);
                        }
                    }

                    return element;
                }
            );
        }

        /// <summary>
        /// Id is excluded and Actions and Properties are included; any other property is serialised
        /// only if it can be written.
        /// </summary>
        internal static bool ShouldSerialize(PropertyInfo property) =>
            property.Name switch
            {
                nameof(DeploymentStep.Id) => false,
                nameof(DeploymentStep.Actions) => true,
                nameof(DeploymentStep.Properties) => true,
                _ => property.CanWrite
            };
    }
}
