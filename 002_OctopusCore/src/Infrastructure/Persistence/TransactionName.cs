/*
 * Formats and parses transaction names made of three pipe-separated parts: canonical name,
 * correlation id, and thread id prefixed with T. For example, name Users.List, correlation abc and
 * thread 7 give Users.List|abc|T7, and TryParse on that string returns the three values.
 */
using System;
using Octopus.Core.Infrastructure.Correlation;

namespace Octopus.Core.Infrastructure.Persistence;

public readonly ref struct TransactionName
{
    private const char Delimiter = '|';

    public TransactionName(string canonicalName, CorrelationId correlationId, int threadId)
    {
        CanonicalName = canonicalName;
        CorrelationId = correlationId;
        ThreadId = threadId;
    }

    public string CanonicalName { get; }
    public CorrelationId CorrelationId { get; }
    public int ThreadId { get; }

    public override string ToString() => string.Join(Delimiter, [CanonicalName, CorrelationId, $"T{ThreadId}"]);

    public static bool TryParse(string transactionName, out TransactionName result)
    {
        result = default;
        var split = transactionName.Split(Delimiter);
        // The first character of the third part is dropped without checking it. A canonical name
        // that contains a pipe yields more than three parts, so parsing fails.
        if (split.Length != 3 || !int.TryParse(split[2][1..], out var threadId))
        {
            return false;
        }

        result = new TransactionName(split[0], new CorrelationId(split[1]), threadId);
        return true;
    }

    public static string GetCanonicalName(string transactionName)
    {
        // A string that does not parse as a three-part name comes back unchanged.
        return TryParse(transactionName, out var parsedTransactionName) ? parsedTransactionName.CanonicalName : transactionName;
    }
}
