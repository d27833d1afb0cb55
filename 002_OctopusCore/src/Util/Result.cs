/*
 * Represents an operation's outcome: success, or failure with error messages. Factories build
 * failures from strings or from other results, and From merges several results, succeeding only
 * when every one succeeded.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Util
{
    public class Result : IResult
    {
        /// <summary>
        /// Starts empty so a successful Result reports no errors. Factories copy their inputs into
        /// it, and Errors returns a copy, so callers cannot change it.
        /// </summary>
        string[] _errors = new string[0];

        private Result()
        {
        }

        public bool WasSuccessful { get; private set; }
        public bool WasFailure => !WasSuccessful;
        public string[] Errors => _errors.ToArray();
        public string ErrorString => string.Join(System.Environment.NewLine, _errors);

        public static Result Failed(params string[] errors)
        {
            return new Result() { _errors = errors.ToArray() };
        }
        
        public static Result Failed(IReadOnlyList<string> errors)
        {
            return new Result() { _errors = errors.ToArray() };
        }
        
        public static Result Failed(params IResult[] becauseOf)
        {
            // Gathers the errors of every given result, whether or not it succeeded. Given no
            // causes, this builds a failure with no errors.
            return new Result() { _errors = becauseOf.SelectMany(b => b.Errors).ToArray() };
        }
        
        public static Result Success()
        {
            return new Result() { WasSuccessful = true };
        }

        /// <summary>
        /// For example, one success and two failures with one error each give a failure with two
        /// errors; no arguments give Success.
        /// </summary>
        public static Result From(params Result[] results)
        {
            var failures = results.Where(r => !r.WasSuccessful).ToArray();
            if (failures.Length == 0)
            {
                return Success();
            }
            
            return Failed(failures.SelectMany(f => f.Errors).ToArray());
        }
    }
}
