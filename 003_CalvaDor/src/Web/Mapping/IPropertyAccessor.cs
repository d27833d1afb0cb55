/*
 * Gets and sets one property on an untyped object and reports its type; the reuse-existing flag on
 * Set defaults to false.
 */
using System;

namespace CalvaDor.Web.Mapping
{
    public interface IPropertyAccessor
    {
        Type PropertyType { get; }
        object Get(object source);
        void Set(object source, object value, bool allowReuseExisting = false);
    }
}
