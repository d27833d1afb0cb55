/*
 * Throws the standard argument exceptions for null or empty inputs, each named after the parameter
 * passed in.
 */
using System;

namespace Octopus.Core.Model
{
    /// <summary>
    /// Argument checks for the model's constructors and methods.
    /// </summary>
    public static class Guard
    {
        public static void ArgumentNotNull(object argument, string parameterName)
        {
            if (argument == null)
                throw new ArgumentNullException(parameterName);
        }

        /// <summary>
        /// Null gives ArgumentNullException and "" gives ArgumentException. A whitespace-only
        /// string such as " " passes.
        /// </summary>
        public static void ArgumentNotNullOrEmpty(string argument, string parameterName)
        {
            if (argument == null)
                throw new ArgumentNullException(parameterName);
            if (argument.Length == 0)
                throw new ArgumentException("The value cannot be empty.", parameterName);
        }
    }
}
