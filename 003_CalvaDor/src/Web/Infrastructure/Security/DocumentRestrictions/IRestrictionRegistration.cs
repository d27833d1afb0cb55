/*
 * Names a restriction's type and initializes the registration from an untyped restriction object.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IRestrictionRegistration
    {
        Type RestrictionType { get; }
        void Initialize(object restriction);
    }
}
