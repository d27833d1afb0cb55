using System.Reflection;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public static class IdExtensionMethods
    {
        /// <summary>
        /// Returns null for a null item instead of throwing; otherwise it sets Id via reflection
        /// and returns the same instance.
        /// </summary>
        public static T WithId<T>(this T item, string id) where T : class, IId
        {
            if (item == null) return null;
            SetId(item, id);
            return item;
        }

        public static TDocument WithId<TDocument, TKey>(this TDocument item, TKey id)
            where TDocument : class, IId<TKey>
        {
            if (item == null) return null;
            SetId(item, id);
            return item;
        }

        /// <summary>
        /// Configuration documents without a settable Id are silently left unchanged; any other
        /// type without one throws.
        /// </summary>
        static void SetId(object item, object id)
        {
            var idProperty = item.GetType().TryGetSettableProperty(nameof(IId.Id), BindingFlags.Public | BindingFlags.Instance);

            if (idProperty != null)
            {
                idProperty.SetValue(item, id);
            }
            else
            {
                // yeah this is super hacky.
                // this is the cleanest way I could find without Reflection-level hackery to overcome scenario where the document
                // type doesn't have an id that's configured to be mapped
                if (!(item is Octopus.Data.Model.Configuration.IConfigurationDocument))
                {
                    throw new ArgumentException($"{item.GetType()} must have a private or public setter for its Id property");
                }
            }
        }
    }
}
