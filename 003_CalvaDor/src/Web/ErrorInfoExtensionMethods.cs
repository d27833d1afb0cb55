/*
 * Converts a diagnostics ErrorInfo into the web API's Error type by copying its message, full
 * exception, error list, help links, help text and details one field at a time.
 */
using Octopus.Diagnostics.ExceptionErrorMapping;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web;

public static class ErrorInfoExtensionMethods
{
    public static Error ToWebApiError(this ErrorInfo errorInfo)
    {
        return new Error(errorInfo.ErrorMessage)
        {
            FullException = errorInfo.FullException,
            Errors = errorInfo.Errors,
            ParsedHelpLinks = errorInfo.ParsedHelpLinks,
            HelpText = errorInfo.HelpText,
            HelpLink = errorInfo.HelpLink,
            Details = errorInfo.Details
        };
    }
}
