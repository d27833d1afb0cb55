/*
 * Exception whose message includes the ID from which a document type could not be worked out.
 */
using System;

namespace Octopus.Core.Model;
#nullable enable

public class CantDetermineDocumentTypeFromIdException : Exception
{
    public CantDetermineDocumentTypeFromIdException(string id) : base($"Couldn't determine document type from ID: {id}")
    {
    }
}
