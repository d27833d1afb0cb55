/*
 * Declares an empty marker attribute with no usage restriction, so it can target any element.
 */
using System;

namespace CalvaDor.MessageContracts.Base.Attributes
{
    public class SwaggerIgnoreAttribute : Attribute
    {
    }
}
