/*
 * Provides the shared base for listening and polling tentacle targets: a Uri, a thumbprint and an
 * upgrade lock, with the Uri used as Description and ToString. Derived classes supply the target
 * type, related documents, variables and DeepClone, and chain to the protected copy constructor
 * here.
 */
using System;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Endpoints
{
    [GenerateIDeepCloneable]
    public abstract partial class TentacleEndpoint : Endpoint, IEndpointWithThumbprint, ITentacleEndpoint, IDeepCloneable<TentacleEndpoint>
    {
        // Used by the repository. If you use this directly, be sure to set the Uri and Thumbprint.
        protected TentacleEndpoint()
        {
        }

        protected TentacleEndpoint(Uri uri, string thumbprint)
        {
            Uri = uri;
            Thumbprint = thumbprint;
        }

        /// <summary>
        /// Null when Uri is unset instead of throwing.
        /// </summary>
        public override string Description => Uri?.ToString();

        public string Thumbprint { get; set; }

        public Uri Uri { get; set; }

        public bool UpgradeLocked { get; set; }

        public override bool ScriptConsoleSupported => true;

        public override string ToString()
        {
            return Description;
        }

        protected TentacleEndpoint(TentacleEndpoint source) : base(source)
        {
            Thumbprint = source.Thumbprint;
            // The Uri reference is shared, which is fine because Uri instances are immutable.
            Uri = source.Uri;
            UpgradeLocked = source.UpgradeLocked;
        }
        
        /// <summary>
        /// Abstract so that each concrete tentacle must return a clone of its own type.
        /// </summary>
        public abstract override TentacleEndpoint DeepClone();

    }
}
