using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Base;

namespace Octopus.Core.Features.Deprecations
{
    /// <summary>
    /// Base for command deprecations. Enforcement is always on, so every command of this type is
    /// flagged as deprecated regardless of context.
    /// </summary>
    public abstract class CommandDeprecation<TCommand, TResponse> : Deprecation<TCommand> where TCommand : ICommand<TCommand, TResponse> where TResponse : IResponse
    {
        // By default, we blanket turn on the Obsolete attributes for all resource operations (with the ==Octopus-Deprecated== header).
        // This is to ensure that, by the time a functionality is deprecated, we've already shipped an instance where consumers can already
        // see these Deprecated indicators. This enables us to deprecate at-will without worrying about the ==Octopus-Deprecated== header
        // being shipped all at once alongside a breaking change. Especially where a breaking change means a major version change, rare for us.
        protected override Task<bool> ShouldEnforce(TCommand context, CancellationToken cancellationToken) => Task.FromResult(true);

        /// <summary>
        /// The usage tracker is passed straight to the base deprecation, which records use of the
        /// deprecated command.
        /// </summary>
        protected CommandDeprecation(IDeprecationUsageTracker usageTracker)
            : base(usageTracker)
        {
        }
    }
}
