/*
 * Fills the related-document table by having the inherited migration helpers find account
 * references in three kinds of stored documents. The first three tables are scanned as JSON text,
 * where each quoted string starting with a known account prefix is recorded as a reference to the
 * Account table. Machine and Worker then have their reference-collection columns migrated, with
 * each referenced id classified by `GetDocumentTypeFromIdForMachines`. The expected-time message
 * is printed before any table is touched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0120PopulateRelatedDocumentTable : RelatedDocumentTableMigration
{
    //This list of types of document ids is not exhaustive
    static readonly IReadOnlyList<string> AllPossibleDocumentIdPrefixesFromTheStartOfTime =
    [
        "account-",
        "Accounts-",
        "amazonwebservicesaccount-",
        "azureserviceprincipal-",
        "azuresubscription-",
        "sskeypair-",
        "token-",
        "usernamepassword-",
    ];

    protected readonly IReadOnlyList<(Regex Regex, string TableName)> AccountRegexToTableNameMap =
        AllPossibleDocumentIdPrefixesFromTheStartOfTime.Select(prefix => (new Regex("(?<=\")(" + prefix + "[^\"]+)"), TableName: "Account")).ToArray();

    public override void Execute(Func<System.Data.IDbCommand> commandFactory, DbUp.Engine.Output.IUpgradeLog log)
    {
        PrintExpectedTimeFor(commandFactory,
            log,
            "VariableSet",
            "TenantVariable",
            "DeploymentProcess");

        MigrateFromJson(commandFactory, "VariableSet", AccountRegexToTableNameMap, log);

        MigrateFromJson(commandFactory, "TenantVariable", AccountRegexToTableNameMap, log);

        MigrateFromJson(commandFactory, "DeploymentProcess", AccountRegexToTableNameMap, log);


        MigrateReferenceCollectionColumn(commandFactory,
            "Machine",
            GetDocumentTypeFromIdForMachines,
            log);

        MigrateReferenceCollectionColumn(commandFactory,
            "Worker",
            GetDocumentTypeFromIdForMachines,
            log);
    }

    string GetDocumentTypeFromIdForMachines(string relatedId)
    {
        // The Proxy test ignores case and runs before the account test, so a proxy id never
        // reaches the prefix list.
        if (relatedId.StartsWith("Proxy", StringComparison.OrdinalIgnoreCase))
            return "Proxy";

        if (LooksLikeAnAccountId(relatedId))
            return "Account";

        // Any id that is neither a proxy nor account-like stops the whole migration.
        throw new Exception("Unrecognised document prefix " + relatedId);
    }

    /// <summary>
    /// A (not-exhaustive) way of determining if an Id could reference an account.
    /// </summary>
    public static bool LooksLikeAnAccountId([NotNullWhen(true)] string? id)
    {
        // Null, blank, or longer than 210 characters counts as not an account.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 210)
            return false;

        // The match is case-sensitive, which is why both `account-` and `Accounts-` are listed.
        return AllPossibleDocumentIdPrefixesFromTheStartOfTime.Any(id.StartsWith);
    }
}
