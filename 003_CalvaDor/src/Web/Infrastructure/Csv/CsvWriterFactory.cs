/*
 * Builds CsvHelper writers for export only: each Create call makes an invariant-culture writer,
 * adds write converters for every scanned tiny type and for NodaTime Instant and Duration, then
 * registers the injected class maps on that writer's context. The tiny-type list is computed once
 * per process, while converters and maps are set up again for every writer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autofac;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.TinyTypes;

namespace CalvaDor.Web.Infrastructure.Csv
{
    public partial class CsvWriterFactory
    {
        /// <summary>
        /// Scanned once, when the class is first used; ToArray fixes the result so every later
        /// writer reuses the same list.
        /// </summary>
        static readonly IReadOnlyList<System.Type> tinyTypes = AppDomainScanner.NonAbstractOctopusTypes
            .Where(t => t.IsClosedTypeOf(typeof(TinyType<>)))
            .ToArray();

        readonly IEnumerable<ClassMap> classMaps;

        public CsvWriterFactory(IEnumerable<ClassMap> classMaps)
        {
            this.classMaps = classMaps;
        }

        /// <summary>
        /// Registrations go to this writer's own context, so writers share no converter cache; with
        /// leaveOpen false, disposing the writer also disposes inner.
        /// </summary>
        public CsvWriter Create(TextWriter inner, bool leaveOpen = false)
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                //it's very common to have CSVs with null in some of the columns
                DetectColumnCountChanges = true
            };

            var writer = new CsvWriter(inner, config, leaveOpen);

            var csvContext = writer.Context;

            foreach (var type in tinyTypes)
                //Use the type converter (StringTinyTypeConverter) so that we load the classmaps defined in the assemblies
                csvContext.TypeConverterCache.AddConverter(type, new TinyTypeConverter());

            csvContext.TypeConverterCache.AddConverter<NodaTime.Instant>(new InstantConverter());
            csvContext.TypeConverterCache.AddConverter<NodaTime.Duration>(new DurationConverter());

            foreach (var classMap in classMaps)
            {
                csvContext.RegisterClassMap(classMap);
            }

            return writer;
        }

        // Using [TypeConverter...] attribute on TinyTypes does not work properly because of CsvHelper/InheritedTypeConverterCache.cs CreateConverter(...)
        partial class TinyTypeConverter : ITypeConverter
        {
            /// <summary>
            /// Writing is the only supported direction; any read through this converter throws.
            /// </summary>
            public object ConvertFromString(string text, IReaderRow row, MemberMapData memberMapData)
            {
                throw new System.NotSupportedException("Reading tiny types from CSV is not supported.");
            }
        }
    }
}
