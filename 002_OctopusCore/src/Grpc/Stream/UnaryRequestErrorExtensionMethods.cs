using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Octopus.Core.Grpc.Stream;

/// <summary>
/// Reads the error a unary reply carries: replies that can fail hold it in a "request_error"
/// field (a RequestError message, or plain text).
/// </summary>
public static class UnaryRequestErrorExtensionMethods
{
    const string RequestErrorFieldName = "request_error";

    /// <summary>
    /// Returns the reply's error, or null when the reply has no error field or the field is unset
    /// or empty.
    /// </summary>
    public static object? TryGetUnaryRequestError(this IMessage message)
    {
        var field = message.Descriptor.FindFieldByName(RequestErrorFieldName);
        if (field == null || field.IsRepeated || field.IsMap)
            return null;

        var value = field.Accessor.GetValue(message);
        return field.FieldType switch
        {
            FieldType.Message => value,
            FieldType.String => string.IsNullOrEmpty((string?)value) ? null : value,
            _ => null
        };
    }
}
