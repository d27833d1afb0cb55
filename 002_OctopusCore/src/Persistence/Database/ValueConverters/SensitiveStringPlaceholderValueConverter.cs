/*
 * A SensitiveString converter whose write and read both throw NotSupportedException, so anything
 * that reaches it fails rather than producing a value.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SensitiveStringPlaceholderValueConverter : ValueConverter<SensitiveString, string>
{
    public SensitiveStringPlaceholderValueConverter() :
        base(v => NotSupported<string>(), v => NotSupported<SensitiveString>())
    {
    }

    static T NotSupported<T>()
    {
        throw new NotSupportedException("SensitiveStringPlaceholderValueConverter should not be invoked.");
    }
}
