/*
 * Captures either the result or the exception of a callback so that a failure can be raised later,
 * when the value is actually read, wrapped in a DeferredException.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.ExecutionsV2.Model
{
    public class Attempted<T>
    {
        readonly T? value;
        readonly Exception? exception;

        public Attempted(T value)
        {
            this.value = value;
        }

        public Attempted(Exception exception)
        {
            this.exception = exception;
        }

        [MemberNotNullWhen(true, "value")]
        [MemberNotNullWhen(false, "exception")]
        bool HasValue => exception == null;

        public T GetOrThrow()
        {
            if (!HasValue)
                throw new DeferredException(exception!);
            return value!;
        }
    }

    public static class Attempted
    {
        public static Attempted<T> FromCallback<T>(Func<T> func)
        {
            try
            {
                // Any exception thrown by the callback is stored rather than thrown, so
                // FromCallback itself never throws.
                return new(func());
            }
            catch (Exception e)
            {
                return new(e);
            }
        }
    }
}
