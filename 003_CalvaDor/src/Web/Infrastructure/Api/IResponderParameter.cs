/*
 * Describes one responder parameter by name, CLR type, description and whether it is required.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface IResponderParameter
    {
        string Name { get; }
        Type Type { get; }
        string Description { get; }
        bool Required { get; }
    }
}
