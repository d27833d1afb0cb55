using System;

namespace CalvaDor.MessageContracts;

/// <summary>
/// Marks a class as a message contract: a command, request, response or event that crosses the
/// message bus or the API. The description, when given, documents the message.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MessageContractAttribute : Attribute
{
    public string? Description { get; set; }
}
