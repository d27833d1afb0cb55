/*
 * Stores a collection of tiny-typed references in one string column and reads it back.
 * WriteDatabase wraps each value's string form in pipe separators. ReadDatabase splits on pipes,
 * drops blank pieces and rebuilds each value by calling a string-taking constructor of TType.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.ValueConverters
{
    public class ReferenceCollectionValueConverter<TType, TUnderlying> : ValueConverter<ReferenceCollection<TType>, string> where TType : TinyType<TUnderlying> where TUnderlying : IComparable
    {
        public ReferenceCollectionValueConverter() : base(i => WriteDatabase(i), i => ReadDatabase(i))
        {

        }

        static string WriteDatabase(ReferenceCollection<TType> referenceCollection)
        {
            var strings = referenceCollection.Select(Stringify);
            // Pipes go at both ends as well as between values: references "A" and "B" give
            // "|A|B|", and an empty collection gives "||".
            return $"|{string.Join("|", strings)}|";
        }

        static ReferenceCollection<TType> ReadDatabase(string value)
        {
            // Null is read as empty, and blank pieces are dropped, so "||", "" and null all give
            // an empty collection and "|A|B|" gives A and B.
            return new ReferenceCollection<TType>((value ?? string.Empty).Split('|').Where(item => !string.IsNullOrWhiteSpace(item)).ToArray().Select(Create));
        }

        static string Stringify(TType value)
        {
            if (typeof(TType) == typeof(string))
                return (object)value as string;

            return value.ToString();
        }

        static TType Create(string value)
        {
            if (typeof(TType) == typeof(string))
                return (object)value as TType;

            // Public and non-public constructors are both searched, so TType needs some instance
            // constructor that takes a single string.
            return (TType)Activator.CreateInstance(typeof(TType), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new [] { value }, System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
