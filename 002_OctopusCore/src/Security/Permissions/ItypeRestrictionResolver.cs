/*
 * Returns the IRestriction for a document type. The second overload also takes a runtime Type.
 */
using System;

namespace Octopus.Core.Security.Permissions
{
    public interface ITypeRestrictionResolver
    {
        IRestriction<TDocument> Resolve<TDocument>() where TDocument : class, Octopus.Data.Model.IId;
        IRestriction<TDocument> Resolve<TDocument>(Type documentInstanceType) where TDocument : class, Octopus.Data.Model.IId;
    }
}
