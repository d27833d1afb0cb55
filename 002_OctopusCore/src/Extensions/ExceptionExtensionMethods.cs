/*
 * Stores a key/value pair in an exception's Data dictionary and returns that same exception, so
 * the call can sit inside a throw expression.
 */
namespace Octopus.Core.Extensions
{
    public static class ExceptionExtensionMethods
    {
        public static TException WithData<TException>(this TException exception, string key, object value)
            where TException : Exception
        {
            exception.Data[key] = value;
            return exception;
        }
    }
}
