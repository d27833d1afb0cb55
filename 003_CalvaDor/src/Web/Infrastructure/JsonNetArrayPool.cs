using System.Buffers;
using Newtonsoft.Json;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// Lends the JSON writers their char buffers from the shared .NET array pool, so buffers are
    /// reused across responses instead of being allocated for each one.
    /// </summary>
    public class JsonNetArrayPool : IArrayPool<char>
    {
        public char[] Rent(int minimumLength) => ArrayPool<char>.Shared.Rent(minimumLength);

        public void Return(char[]? array)
        {
            if (array != null)
                ArrayPool<char>.Shared.Return(array);
        }
    }
}
