/*
 * Sets Id by reflection on the runtime type, which reaches non-public setters, and returns the
 * same instance; a null item returns null.
 */
using System.Reflection;
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public static class IdExtension
    {
        public static T WithId<T>(this T item, string id) where T : class, IId
        {
            if (item == null)
                return default(T);

            item.GetType().GetProperty(nameof(IId.Id), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty).SetValue(item, id, null);

            return item;
        }
    }
}
