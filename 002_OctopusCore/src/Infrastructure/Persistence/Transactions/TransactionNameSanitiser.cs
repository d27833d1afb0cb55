/*
 * Strips every '{' and '}' from a name, so a{b}c becomes abc.
 */
using System;

namespace Octopus.Core.Infrastructure.Persistence.Transactions;

public class TransactionNameSanitiser
{
    private readonly char[] illegalChars = ['{', '}'];

    public string Sanitise(string transactionName) => string.Join(string.Empty, transactionName.Split(illegalChars));
}
