/*
 * Rewrites the run_retention_policy block of each runbook OCL file under runbooks/ and
 * runbooks/migrated-drafts/ into a type-based form. Execute reads and deserializes both folders,
 * passes each document through ModifyDocument, which edits it in place, and writes every file
 * back, including ones it left unchanged. Blocks that already have a type attribute are skipped,
 * so a second run leaves the content unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Schema.Steps;

namespace Octopus.Core.Git.Schema.Migrations
{
    public class Migration0010AddTypeDiscriminatorToRunbooks : IModifyStep
    {
        public Migration0010AddTypeDiscriminatorToRunbooks()
        {
        }

        public string FileName => string.Empty;

        public async Task Execute(MigrationContext context, CancellationToken cancellationToken)
        {
            // Each path is rebuilt as the folder prefix plus the file name, and that path is later
            // the write target.
            var runbooks = (await context.FileSystemOperation.GetFilesTextForPath("runbooks/", cancellationToken))
                .Select(file => ("runbooks/" + file.Name, context.OclSerializer.Deserialize<Ocl.OclDocument>(file.Contents)));
            var migratedDraftRunbooks = (await context.FileSystemOperation.GetFilesTextForPath("runbooks/migrated-drafts/", cancellationToken))
                .Select(file => ("runbooks/migrated-drafts/" + file.Name, context.OclSerializer.Deserialize<Ocl.OclDocument>(file.Contents)));

            // The Select projections are lazy, so each file is deserialized and modified only as
            // the loop reaches it.
            foreach (var (filename, modifiedDocument) in runbooks.Concat(migratedDraftRunbooks)
                         .Select(e => (e.Item1, AddRunbookTypeOclMigration.ModifyDocument(e.Item2))))
            {
                await WriteDocument(filename, context, modifiedDocument, cancellationToken);
            }
        }

        /// <summary>
        /// Serializes the edited document and writes it to the path it was read from.
        /// </summary>
        private static async Task WriteDocument(string filename, MigrationContext context, Ocl.OclDocument document, CancellationToken cancellationToken)
        {
            var content = context.OclSerializer.Serialize(document);
            await context.FileSystemOperation.WriteFile(filename, content, cancellationToken);
        }
    }

    /// <summary>
    /// Converts the run retention policy ocl from (quantity_to_keep = 100, unit = Items), be blank or with should_keep_forever = true,
    /// to type = Default, Forever or Count
    ///
    /// This migration removes should_keep_forever as it supplanted by the type property
    ///
    /// Note that we don't convert an old policy of "quantity_to_keep = X, unit = Days" to "type = Count
    /// as the user's intent is explicit that they want to erase those entries automatically after X days.
    /// </summary>
    public static class AddRunbookTypeOclMigration
    {
        public static Ocl.OclDocument ModifyDocument(Ocl.OclDocument document)
        {
            foreach (var element in document)
            {
                if (element is Ocl.OclBlock { Name: "run_retention_policy" } block &&
                    // If the migration has run before we have nothing to do
                    !block.Any(el => el.Name == "type"))
                {
                    var quantityToKeep = GetQuantityToKeep(block);
                    var unit = GetUnit(block);
                    var keepForever = GetShouldKeepForever(block);

                    // Keep-forever wins over any quantity; otherwise 0 means Forever and 100 in
                    // Items means Default. Example: quantity_to_keep = 5 with unit = Days becomes
                    // quantity_to_keep = 5, type = Count, unit = Days, while a block with no
                    // attributes reads as 100 Items and becomes type = Default.
                    var newPolicy = quantityToKeep switch
                    {
                        _ when keepForever => "Forever",
                        0 => "Forever",
                        100 when unit == "Items" => "Default",
                        _ => "Count"
                    };

                    // All old attributes, including should_keep_forever, are removed before the
                    // new ones are added.
                    block.Clear();

                    if (newPolicy != "Count")
                    {
                        block.Add(new Ocl.OclAttribute("type", newPolicy));
                    }
                    else
                    {
                        block.Add(new Ocl.OclAttribute("quantity_to_keep", quantityToKeep));
                        block.Add(new Ocl.OclAttribute("type", newPolicy));
                        // Items is the fallback unit, so a Count policy in Items carries no unit
                        // attribute.
                        if (unit == "Days")
                        {
                            block.Add(new Ocl.OclAttribute("unit", "Days"));
                        }
                    }
                }
            }

            return document;
        }

        /// <summary>
        /// SingleOrDefault throws when the block holds more than one quantity_to_keep. A missing
        /// entry, or a child with that name that is not an attribute, yields 100.
        /// </summary>
        private static int GetQuantityToKeep(Ocl.OclBody block)
        {
            var keepAttribute = block.SingleOrDefault(e => e.Name == "quantity_to_keep") as Ocl.OclAttribute;
            var keepString = keepAttribute?.Value;

            if (keepString is not null)
                return (int)keepString;

            return 100;
        }

        /// <summary>
        /// A missing unit reads as Items, which with the default quantity of 100 maps to the
        /// Default policy.
        /// </summary>
        private static string GetUnit(Ocl.OclBody block)
        {
            var unitAttribute = block.SingleOrDefault(e => e.Name == "unit") as Ocl.OclAttribute;
            var unitString = unitAttribute?.Value;

            if (unitString is not null)
                return (string)unitString;

            return "Items";
        }
        /// <summary>
        /// A missing should_keep_forever reads as false, leaving the quantity and the unit to
        /// choose the policy.
        /// </summary>
        private static bool GetShouldKeepForever(Ocl.OclBody block)
        {
            var unitAttribute = block.SingleOrDefault(e => e.Name == "should_keep_forever") as Ocl.OclAttribute;
            var unitString = unitAttribute?.Value;

            if (unitString is not null)
                return (bool)unitString;
            return false;
        }
    }
}
