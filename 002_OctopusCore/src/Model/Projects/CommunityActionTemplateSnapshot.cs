/*
 * Records a reference to a community action template: its id, version and parameter list. It
 * supports deep cloning and value equality, where two snapshots are equal when their id, version
 * and parameters match, and the hash code is built from the same three parts so equal snapshots
 * hash alike. Parameters are written under the OCL name "parameter".
 */
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Ocl.Converters;
using System;
using System.Linq;
using Octopus.Core.Model.Projects;

#nullable enable
namespace Octopus.Core.Model.Projects
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class CommunityActionTemplateSnapshot : IDeepCloneable<CommunityActionTemplateSnapshot>,
        IEquatable<CommunityActionTemplateSnapshot?>
    {
        public CommunityActionTemplateSnapshot()
        {
        }

        public CommunityActionTemplateSnapshot(CommunityActionTemplateId id, int version, List<ActionTemplateParameter> parameters)
        {
            Id = id;
            Version = version;
            Parameters = parameters;
        }

        public CommunityActionTemplateId Id { get; set; }

        public int Version { get; set; }

        [OclName("parameter")]
        public List<ActionTemplateParameter> Parameters { get; set; }


        /// <summary>
        /// The id is shared rather than copied, while each parameter is cloned so edits to the copy
        /// do not reach the source; a null list stays null.
        /// </summary>
        protected CommunityActionTemplateSnapshot(CommunityActionTemplateSnapshot source)
        {
            Id = source.Id;
            Version = source.Version;
            Parameters = source.Parameters?.Select(x => x.DeepClone()).ToList();
        }

        public virtual CommunityActionTemplateSnapshot DeepClone()
        {
            return new CommunityActionTemplateSnapshot(this);
        }

        /// <summary>
        /// Checks run from cheapest to most costly: null, same instance, id, version and then the
        /// parameter lists element by element.
        /// </summary>
        public virtual bool Equals(CommunityActionTemplateSnapshot? other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (Id != other.Id)
                return false;

            if (Version != other.Version)
                return false;

            if (!EquatableHelpers.EnumerablesEqual(Parameters, other.Parameters))
                return false;

            return true;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as CommunityActionTemplateSnapshot);
        }

        /// <summary>
        /// A null id or null parameter list adds nothing, and null elements are skipped. The
        /// remaining parameters are added in list order, so the same parameters in a different
        /// order usually give a different hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = new HashCode();

            var idGuid = Id;
            if (idGuid != null)
                hash.Add(idGuid);

            hash.Add(Version);

            var parametersCollection = Parameters;
            if (parametersCollection != null)
            {
                foreach (var kvp in parametersCollection)
                {
                    if (kvp != null)
                        hash.Add(kvp);
                }
            }

            return hash.ToHashCode();
        }
    }
}
