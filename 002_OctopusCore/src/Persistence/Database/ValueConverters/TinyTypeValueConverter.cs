/*
 * Stores a tiny type as its underlying value, so a string-backed tiny type becomes a string
 * column. Writing takes the Value property. Reading rebuilds the tiny type through
 * TinyType.Create.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.TinyTypes;
using static Octopus.TinyTypes.TinyTypeExtensionMethods;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class TinyTypeValueConverter<TType, TUnderlying> : ValueConverter<TType, TUnderlying>
    where TUnderlying : IComparable
    where TType : TinyType<TUnderlying>
{
    public TinyTypeValueConverter() : base(v => UnwrapValue(v), v => MakeTinyType(v))
    {
    }

    static TUnderlying UnwrapValue(TType tinyType)
    {
        return tinyType.Value;
    }

    static TType MakeTinyType(TUnderlying value)
    {
        return TinyType<TUnderlying>.Create<TType>(value);
    }
}
