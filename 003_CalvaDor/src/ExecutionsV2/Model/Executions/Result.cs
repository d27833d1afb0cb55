using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    /// <summary>
    /// A type that represents either success with a result or failure with a <see cref="KnownExecutionError"/>. This is similar
    /// to Rust's <see href="https://doc.rust-lang.org/std/result/">Result</see> type, but doesn't include
    /// the full combinator functionality, as that is not necessary at the current time.
    /// </summary>
    /// <typeparam name="TValue">The type of the result when the action is considered successful.</typeparam>
    public class Result<TValue>
    {
        /// <summary>
        /// Value is left at default when the result is an error.
        /// </summary>
        public TValue Value { get; init; }

        public KnownExecutionError Error { get; init; }

        /// <summary>
        /// Error being null means success; a success created with a null value still reports no
        /// error.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Error))]
        [MemberNotNullWhen(false, nameof(Value))]
        public bool HasError => Error != null;

        Result(TValue value)
        {
            Value = value;
        }

        Result(KnownExecutionError error)
        {
            Error = error;
        }

        /// <summary>
        /// Creates a new <see cref="Result{TValue}"/> instance with the specified action executed.
        /// </summary>
        /// <param name="action">The action to execute and capture the result from.</param>
        /// <returns>A <see cref="Result{TValue}"/> instance with the specified action executed.</returns>
        public static async Task<Result<TValue>> CreateAsync(Func<IExecutionCancellation, Task<TValue>> action, IExecutionCancellation executionCancellation)
        {
            // Every exception, including cancellation, becomes an error result instead of being
            // thrown to the caller.
            try
            {
                TValue result = await action.Invoke(executionCancellation);
                return CreateSuccess(result);
            }
            catch (Exception ex)
            {
                return CreateError(KnownExecutionError.Create(ex));
            }
        }

        /// <summary>
        /// Overload taking a plain CancellationToken; it behaves the same way as the one above.
        /// </summary>
        public static async Task<Result<TValue>> CreateAsync(Func<CancellationToken, Task<TValue>> action, CancellationToken cancellationToken)
        {
            try
            {
                TValue result = await action.Invoke(cancellationToken);
                return CreateSuccess(result);
            }
            catch (Exception ex)
            {
                return CreateError(KnownExecutionError.Create(ex));
            }
        }

        /// <summary>
        /// Creates a new <see cref="Result{TValue}"/> instance with the specified action executed.
        /// </summary>
        /// <param name="action">The action to execute and capture the result from.</param>
        /// <returns>A <see cref="Result{TValue}"/> instance with the specified action executed.</returns>
        public static Result<TValue> Create(Func<TValue> action)
        {
            try
            {
                TValue result = action.Invoke();
                return CreateSuccess(result);
            }
            catch (Exception ex)
            {
                return CreateError(KnownExecutionError.Create(ex));
            }
        }

        /// <summary>
        /// Creates a new <see cref="Result{TValue}"/> instance to represent an error result that contains the specified <see cref="KnownExecutionError"/>.
        /// </summary>
        /// <param name="error">The error to be encased in the <see cref="Result{TValue}"/>.</param>
        /// <returns>A <see cref="Result{TValue}"/> instance that represents the specified error.</returns>
        public static Result<TValue> CreateError(KnownExecutionError error)
        {
            return new Result<TValue>(error);
        }

        /// <summary>
        /// Creates a new <see cref="Result{TValue}"/> instance to represent a successful result that contains the specified value.
        /// </summary>
        /// <param name="result">The value to be encased in the <see cref="Result{TValue}"/>.</param>
        /// <returns>A <see cref="Result{TValue}"/> instance that represents the specified value.</returns>
        public static Result<TValue> CreateSuccess(TValue result)
        {
            return new Result<TValue>(result);
        }

        /// <summary>
        /// If the <see cref="Result{TValue}"/> represents an error, this method will throw an exception
        /// that maps to the error's code. This is a bad pattern and should sparingly be used whilst we wait for
        /// our code to be made resilient.
        /// </summary>
        [MemberNotNull(nameof(Value))]
        public void ThrowIfHasErrorBecauseThisCodeIsNonResilient()
        {
            // Turns the stored error back into an exception for callers that cannot handle a
            // Result yet.
            if (HasError)
            {
                throw Error.GetKnownExecutionException();
            }
        }

        /// <summary>
        /// Creates a new error result.
        /// </summary>
        public Result<TNewValue> ToErrorResult<TNewValue>()
        {
            // Carries the same error over to a different value type; only valid when this result
            // is already an error.
            if (HasError)
            {
                return Result<TNewValue>.CreateError(Error);
            }

            // A success cannot become an error, since there is no error to carry over.
            throw new InvalidOperationException("Cannot convert a successful result to an error result.");
        }
    }
}
