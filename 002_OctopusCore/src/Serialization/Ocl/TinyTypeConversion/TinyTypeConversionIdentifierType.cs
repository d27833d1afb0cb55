/*
 * Names which identifier form is used in tiny-type conversion: name, id or slug.
 */
namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

public enum TinyTypeConversionIdentifierType
{
    Name,
    Id,
    Slug
}
