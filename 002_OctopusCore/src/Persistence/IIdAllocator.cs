/*
 * Allocates new document ids, chosen by document and key type, either through generics or through
 * Type objects. The synchronous overloads are marked obsolete in favor of the async ones.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence;

public interface IIdAllocator
{
    ValueTask<TKey> AllocateIdAsync<TDocument, TKey>(CancellationToken cancellationToken) where TDocument : class, IId<TKey>;

    /// <summary>
    /// Non-generic form for types known only at run time, returning the key boxed as object.
    /// </summary>
    ValueTask<object> AllocateIdAsync(Type documentType, Type keyType, CancellationToken cancellationToken);

    [Obsolete("Convert your code to async, and then use the async overload")]
    TKey AllocateId<TDocument, TKey>() where TDocument : class, IId<TKey>;

    [Obsolete("Convert your code to async, and then use the async overload")]
    object AllocateId(Type documentType, Type keyType);

    [Obsolete("Use the typed overloads of AllocateId")]
    string AllocateId(string tableName, string idPrefix);
}
