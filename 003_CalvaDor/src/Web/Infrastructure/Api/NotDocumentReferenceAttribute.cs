namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    /// Marks a resource property whose name ends in "Id" or "Ids" but whose value names no stored
    /// document, so ReferencedDocumentsConvention and ReferencedDocumentsMustExistRule pass over it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class NotDocumentReferenceAttribute : Attribute
    {
    }
}
