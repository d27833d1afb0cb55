/*
 * Holds a snapshot of a change request, kept as a server task approval's cached change inside that
 * approval's JSON column. Generated code adds deep cloning and equality to it.
 */
using System;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.ServerTaskApproval
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class Change
    {
        /// <summary>
        /// PlannedStart, PlannedEnd and Type are not taken here, so they stay null unless assigned
        /// afterwards; Self is optional and defaults to null.
        /// </summary>
        public Change(string id, string number, string description, ChangeRequestApprovalState state, bool active, Uri self = null)
        {
            Id = id;
            Number = number;
            Description = description;
            State = state;
            Active = active;
            Self = self;
        }

        public string Id { get; set; }
        public string Number { get; set; }
        public string Description { get; set; }
        public DateTimeOffset? PlannedStart { get; set; }
        public DateTimeOffset? PlannedEnd { get; set; }
        public bool Active { get; set; }
        public string Type { get; set; }
        public ChangeRequestApprovalState State { get; set; }
        public Uri Self { get; set; }
    }
}
