/*
 * Registers one shared SpacesCache that loads every space with a single query on first access.
 * Later reads of AllSpaces, GetSpace and DefaultSpaces all use that snapshot and never reload it,
 * so spaces added or changed afterwards are not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Nevermore;
using Octopus.Core.Model.Spaces;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities;

namespace CalvaDor.Spaces
{
    public class CachingModule : Autofac.Module
    {
        protected override void Load(Autofac.ContainerBuilder builder)
        {
            builder.RegisterType<SpacesCache>()
                .SingleInstance()
                .As<ISpacesCache>();
        }
    }

    public class SpacesCache : ISpacesCache
    {
        private readonly IRawRelationalStore store;
        private readonly Lazy<(Dictionary<string, Space> spaces, Space defaultSpace)> spacesLazy;

        public SpacesCache(IRawRelationalStore store)
        {
            this.store = store;
            // Lazy's default mode runs Initialise once even with concurrent first readers; if it
            // throws, the exception is cached and rethrown on every later access.
            spacesLazy = new Lazy<(Dictionary<string, Space> spaces, Space defaultSpace)>(Initialise);
        }

        private (Dictionary<string, Space> spaces, Space defaultSpace) Initialise()
        {
            using (var tx = store.BeginTransaction("SpacesCache"))
            {
                var all = tx.Query<Space>().ToList();
                // This is null when no space is flagged as default; if several are flagged, the
                // first one returned by the query is used.
                var defaultSpace = all.FirstOrDefault(space => space.IsDefault);
                // ToDictionary throws on duplicate ids, which would make every later access fail.
                return (all.ToDictionary(s => s.Id), defaultSpace);
            }
        }

        public IEnumerable<Space> AllSpaces => spacesLazy.Value.spaces.Values;

        public Maybe<Space> GetSpace(string spaceId)
        {
            // TryGetValue throws when spaceId is null.
            if (!spacesLazy.Value.spaces.TryGetValue(spaceId, out var space))
                return Maybe<Space>.None;

            return Maybe<Space>.Some(space);
        }

        public Space DefaultSpaces => spacesLazy.Value.defaultSpace;
    }
}
