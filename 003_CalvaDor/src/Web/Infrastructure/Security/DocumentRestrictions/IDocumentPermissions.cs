/*
 * Pairs a document Type with the array of permissions returned for it.
 */
using System;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IDocumentPermissions
    {
        Permission[] GetPermissions();
        Type Type { get; }
    }
}
