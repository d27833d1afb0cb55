/*
 * Supplies Entity Framework with DbSet instances that are OctopusDbSet<TEntity> objects carrying
 * an IClock. Each Create call looks up a factory delegate cached per entity type and set name. On
 * first use for a key, the factory is built by closing the generic CreateSetFactory over the type
 * through reflection and passing it the clock. The delegate is then invoked with the context and
 * name.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Octopus.Time;

namespace Octopus.Core.Persistence.Database
{
    class OctopusDbSetSource : IDbSetSource
    {
        private readonly IClock clock;

        /// <summary>
        /// Keyed by entity type and set name; the unnamed Create overload uses a null name, so
        /// named and unnamed sets of one type get separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<(Type Type, string Name), Func<DbContext, string, object>> cache;
        
        public OctopusDbSetSource(IClock clock)
        {
            this.clock = clock;
            cache = new ConcurrentDictionary<(Type Type, string Name), Func<DbContext, string, object>>();
        }
        
        public virtual object Create(DbContext context, Type type)
            => CreateCore(context, type, name: null, createMethod: GenericCreateSet);

        public virtual object Create(DbContext context, string name, Type type)
            => CreateCore(context, type, name, createMethod: GenericCreateSet);

        private object CreateCore(
            DbContext context,
            Type type,
            string name,
            MethodInfo createMethod)
            => cache.GetOrAdd(
                    (type, name), t => (Func<DbContext, string, object>)createMethod
                        .MakeGenericMethod(t.Type)
                        .Invoke(null, new object[] { clock })!)
                .Invoke(context, name);

        private static readonly MethodInfo GenericCreateSet
            = typeof(OctopusDbSetSource).GetTypeInfo().GetDeclaredMethod(nameof(CreateSetFactory))!;

        private static Func<DbContext, string, object> CreateSetFactory<TEntity>(IClock clock)
            where TEntity : class
            => (c, name) => new OctopusDbSet<TEntity>(c, name, clock);
    }
}
