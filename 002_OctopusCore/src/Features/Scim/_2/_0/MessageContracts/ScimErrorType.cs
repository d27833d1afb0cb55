/*
 * Lists the SCIM error types. StringEnumConverter makes Newtonsoft.Json write these as strings and
 * use their EnumMember values, so InvalidFilter is written as "invalidFilter" rather than as 0.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

/// <summary>
/// Because the EnumMember string is what gets written, renaming a member does not change its JSON
/// value, but editing an attribute value does.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ScimErrorType
{
    [EnumMember(Value = "invalidFilter")]
    InvalidFilter,
    
    [EnumMember(Value = "tooMany")]
    TooMany,
    
    [EnumMember(Value = "uniqueness")]
    Uniqueness,
    
    [EnumMember(Value = "mutability")] 
    Mutability,
    
    [EnumMember(Value = "invalidSyntax")]
    InvalidSyntax,
    
    [EnumMember(Value = "invalidPath")]
    InvalidPath,
    
    [EnumMember(Value = "noTarget")]
    NoTarget,
    
    [EnumMember(Value = "invalidValue")]
    InvalidValue,
    
    [EnumMember(Value = "invalidVers")]
    InvalidVers,
    
    [EnumMember(Value = "sensitive")]
    Sensitive
}
