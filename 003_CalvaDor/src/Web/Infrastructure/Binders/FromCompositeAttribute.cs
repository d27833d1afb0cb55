using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace CalvaDor.Web.Infrastructure.Binders
{
    /// <summary>
    /// Specifies that a parameter or property should be bound using the join of its binding sources.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class FromCompositeAttribute : Attribute, IBindingSourceMetadata
    {
        /// <inheritdoc />
        public BindingSource BindingSource { get; } = BindingSource.ModelBinding;
    }
}
