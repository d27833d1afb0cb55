/*
 * Declares an instance-level feature toggle and a plain holder of event filter values. The toggle
 * passes its source to the base class and adds only an owner and a removal deadline. The filter
 * holder is a set of public fields with defaults and no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;
using AccountId = CalvaDor.MessageContracts.Features.Accounts.AccountId;
using Project = Octopus.Core.Model.Projects.Project;

namespace Octopus.Core.Features.Events
{
    /// <summary>
    /// Whether the toggle is on is read by the base class from the supplied instance toggle source.
    /// This class overrides only Owner and ToBeRemovedBy.
    /// </summary>
    public class RecompileEventRelatedDocumentQueriesFeatureToggle : InstanceFeatureToggle
    {
        public RecompileEventRelatedDocumentQueriesFeatureToggle(IInstanceFeatureToggleSource config) : base(config) { }
        
        public override string Owner => "Backend Foundations Team";
        public override NodaTime.Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    }

    /// <summary>
    /// Every list field starts empty rather than null, so callers can Add to it or enumerate it
    /// without a null check.
    /// </summary>
    public class EventsQueryFields
    {
        public bool IncludeInternalEvents = false;
        public DateTimeOffset? From = null;
        public DateTimeOffset? To = null;
        public List<string> Regarding = new List<string>();
        public List<string> RegardingAnyIds = new List<string>();
        public List<string> UserIds = new List<string>();
        public List<string> Projects = new List<string>();
        public List<string> Environments = new List<string>();
        public List<string> EventGroups = new List<string>();
        public List<string> EventCategories = new List<string>();
        public List<string> Tags = new List<string>();
        public List<TenantId> Tenants = new List<TenantId>();
        public List<string> DocumentTypes = new List<string>();
        
        /// <summary>
        /// These are nullable like From and To, so an unset bound can be told apart from a bound of
        /// zero.
        /// </summary>
        public long? FromAutoId = null;
        public long? ToAutoId = null;
        public List<string> EventAgents = new List<string>();
        public List<string> ProjectGroups = new List<string>();
    }
}
