/*
 * Persistence rule that, after mapping and before storing, gathers every document Id a resource
 * refers to. The save is vetoed when any of them is absent from the IdsInUse table. It uses
 * reflection over the resource's public readable properties marked Writeable or WriteableOnCreate,
 * skipping those marked NotDocumentReference. The other three hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Metadata;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ReferencedDocumentsMustExistRule : IPersistenceRule
    {
        public string Description
        {
            get { return ""; }
        }

        public IRelationalTransaction Transaction { get; set; }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            // A null resource has nothing to check.
            if (resource == null) return;

            var idProperties = resource.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead)
                .Where(p => p.GetCustomAttributes(false).Any(a => a is WriteableAttribute || a is WriteableOnCreateAttribute))
                .Where(p => !p.GetCustomAttributes(false).Any(a => a is NotDocumentReferenceAttribute))
                .ToList();
            // A string property ending in "Id" contributes one value. A string-enumerable property
            // ending in "Ids" contributes each element, and a null collection counts as empty.
            // Blank values are dropped, and Union removes duplicate name/value pairs. Example:
            // EnvironmentIds ["e1","e1"] with ProjectId "p1" yields two entries.
            var idValues = idProperties.Where(p => p.PropertyType == typeof (string) && p.Name.EndsWith("Id"))
                .Select(p => new {Value = (string) p.GetValue(resource, null), p.Name})
                .Union(idProperties.Where(p => typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType) && p.Name.EndsWith("Ids"))
                    .SelectMany(p => ((IEnumerable<string>)p.GetValue(resource, null) ?? new string[0]).Select(v => new { Value = v, p.Name })))
                .Where(v => !string.IsNullOrWhiteSpace(v.Value))
                .ToArray();

            var found = new ReferenceCollection();
            // Skipping the query when there are no Ids avoids running it with an empty IN list.
            if (idValues.Any())
            {
                //we don't need to worry about atomicity at this point
                Transaction.ExecuteReader("SELECT [Id] from [IdsInUse] WITH (NOLOCK) WHERE [Id] IN @ids", new CommandParameters
                {
                    { "ids", idValues.Select(v => v.Value).ToArray() }
                }, reader =>
                {
                    // The reader is disposed here after every row has been read.
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            found.Add((string)reader[0]);
                        }
                    }
                });
            }

            // Every value is matched against the found set, so duplicates across different
            // properties are each reported.
            var notFound = idValues.Where(v => !found.Contains(v.Value)).ToArray();

            if (!notFound.Any()) return;

            // Example: a missing ProjectId "projects-9" is reported as "projects-9" provided for
            // ProjectId.
            var errors = notFound.Select(v => string.Format("\"{0}\" provided for {1}", v.Value, v.Name));

            var vetoReason = "One or more referenced resources do not exist: " + string.Join("; ", errors);
            context.VetoResponse = ErrorResponse.BadRequest(vetoReason);
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }
    }
}
