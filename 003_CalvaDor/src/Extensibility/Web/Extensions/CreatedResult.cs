using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Extensibility.Web.Extensions
{
    /// <summary>
    /// A 201 Created reply with a Location header whose body is a value of type T.
    /// </summary>
    public class CreatedResult<T> : CreatedResult
    {
        public CreatedResult(string location, T value) : base(location, value)
        {
        }
    }
}
