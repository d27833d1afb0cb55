/*
 * Maps each control type name used by template parameters to the variable type its values are
 * stored as. A fixed set of built-in providers is combined at construction with any custom
 * IControlTypeProvider instances passed in, and the combined set is indexed by control type.
 * Lookups then go through GetVariableType, which turns any failure into one descriptive exception.
 * Most built-in control types store plain strings, while sensitive, certificate, worker pool and
 * the two account kinds map to their own variable types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Variables;
using Octopus.Core.Accounts;

namespace Octopus.Core.Model.Variables;

public class ControlTypeRegistry : IControlTypeRegistry
{
    /// <summary>
    /// Keyed by ControlType, so there is at most one provider per control type; it is filled once
    /// in the constructor and not changed afterwards.
    /// </summary>
    private readonly IDictionary<ControlType, IControlTypeProvider> controlTypeProviders;

    public ControlTypeRegistry(IEnumerable<IControlTypeProvider> customControlTypeProviders)
    {
        // Built-ins come first, but ToDictionary throws on a repeated key. A custom provider for a
        // control type that is already built in, or two custom providers for the same type (as
        // ControlType equality judges them), make construction fail rather than overriding
        // anything.
        this.controlTypeProviders = BuiltInProviders
            .Concat(customControlTypeProviders)
            .ToDictionary(t => t.ControlType);
    }

    /// <summary>
    /// Builds a fresh list of the registered keys on each call, so callers cannot alter the
    /// registry through it.
    /// </summary>
    public IReadOnlyList<ControlType> AllTypes => controlTypeProviders.Keys.ToList();

    public VariableType GetVariableType(string controlTypeName)
    {
        try
        {
            // The key is a newly built ControlType, so the lookup depends on ControlType comparing
            // by value with the providers' instances.
            var controlType = new ControlType(controlTypeName);
            // An unknown name raises KeyNotFoundException here; that, and anything thrown while
            // building the ControlType, lands in the catch below.
            return controlTypeProviders[controlType].VariableType;
        }
        catch (Exception ex)
        {
            // Wrapping keeps the original exception as the inner exception while naming the
            // control type that has no provider.
            throw new Exception($"Couldn't get VariableType for ControlType: '{controlTypeName}'. Please make sure there is an IControlTypeProvider for '{controlTypeName}' and is registered on the container.", ex);
        }
    }

    /// <summary>
    /// Static readonly, so it is built once before any instance constructor runs, even though it is
    /// declared after the constructor; every registry shares these provider instances.
    /// </summary>
    static readonly IEnumerable<IControlTypeProvider> BuiltInProviders = new IControlTypeProvider[]
    {
        new SingleLineTextControlTypeProvider(),
        new MultiLineTextControlTypeProvider(),
        new SelectControlTypeProvider(),
        new CheckboxControlTypeProvider(),
        new StepNameControlTypeProvider(),
        new PackageControlTypeProvider(),
        new SensitiveControlTypeProvider(),
        new CertificateControlTypeProvider(),
        new WorkerPoolControlTypeProvider(),
        new UsernamePasswordControlTypeProvider(),
        new GenericOidcAccountControlTypeProvider(),
        new TargetTagsControlTypeProvider(),
        new FeedControlTypeProvider(),
        new EnvironmentsControlTypeProvider(),
        new TenantTagsControlTypeProvider(),
        new TeamsControlTypeProvider(),
        new ChannelsControlTypeProvider(),
        new ProjectControlTypeProvider()
    };

    class SingleLineTextControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.SingleLineText;
        public VariableType VariableType => VariableType.String;
    }

    class MultiLineTextControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.MultiLineText;
        public VariableType VariableType => VariableType.String;
    }

    class SelectControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Select;
        public VariableType VariableType => VariableType.String;
    }

    class CheckboxControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Checkbox;
        public VariableType VariableType => VariableType.String;
    }

    class StepNameControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.StepName;
        public VariableType VariableType => VariableType.String;
    }

    class PackageControlTypeProvider : IControlTypeProvider
    {
        /// <summary>
        /// Unlike the others, this provider builds its ControlType from a string each time the
        /// property is read.
        /// </summary>
        public ControlType ControlType => new ControlType("Package");
        public VariableType VariableType => VariableType.String;
    }

    class SensitiveControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Sensitive;
        public VariableType VariableType => VariableType.Sensitive;
    }

    class CertificateControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Certificate;
        public VariableType VariableType => VariableType.Certificate;
    }

    class WorkerPoolControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.WorkerPool;
        public VariableType VariableType => VariableType.WorkerPool;
    }

    class UsernamePasswordControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.UsernamePasswordAccount;
        /// <summary>
        /// Account control types take their variable type from separate account-specific types
        /// rather than from VariableType.
        /// </summary>
        public VariableType VariableType => UsernamePasswordVariableType.UsernamePasswordAccount;
    }

    class GenericOidcAccountControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.GenericOidcAccount;
        public VariableType VariableType => GenericOidcVariableType.GenericOidcAccount;
    }

    class TargetTagsControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.TargetTags;
        public VariableType VariableType => VariableType.String;
    }

    class FeedControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Feed;
        public VariableType VariableType => VariableType.String;
    }

    class EnvironmentsControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Environments;
        public VariableType VariableType => VariableType.String;
    }

    class TenantTagsControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.TenantTags;
        public VariableType VariableType => VariableType.String;
    }

    class TeamsControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Teams;
        public VariableType VariableType => VariableType.String;
    }

    class ChannelsControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Channels;
        public VariableType VariableType => VariableType.String;
    }

    class ProjectControlTypeProvider : IControlTypeProvider
    {
        public ControlType ControlType => ControlType.Project;
        public VariableType VariableType => VariableType.String;
    }
}
