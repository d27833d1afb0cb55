/*
 * A SensitiveStringArray converter whose write and read both throw NotSupportedException, so any
 * conversion routed through it fails rather than producing a value.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveStringArrayPlaceholderValueConverter : ValueConverter<SensitiveStringArray, byte[]>
{
    public SensitiveStringArrayPlaceholderValueConverter() :
        base(v => NotSupported<byte[]>(), v => NotSupported<SensitiveStringArray>())
    {
    }

    static T NotSupported<T>()
    {
        throw new NotSupportedException("SensitiveStringArrayPlaceholderValueConverter should not be invoked.");
    }
}
