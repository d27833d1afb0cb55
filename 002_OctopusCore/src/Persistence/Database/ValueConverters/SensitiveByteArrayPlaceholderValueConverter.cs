/*
 * A SensitiveByteArray converter whose write and read both throw NotSupportedException. Any
 * conversion that reaches it fails instead of storing or returning a value, and it holds no master
 * key.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Model;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveByteArrayPlaceholderValueConverter : ValueConverter<SensitiveByteArray, byte[]>
{
    public SensitiveByteArrayPlaceholderValueConverter() :
        base(v => NotSupported<byte[]>(), v => NotSupported<SensitiveByteArray>())
    {
    }

    static T NotSupported<T>()
    {
        throw new NotSupportedException("SensitiveByteArrayPlaceholderValueConverter should not be invoked.");
    }
}
