/*
 * Wraps a byte array in a holder typed as sensitive data and can copy it deeply.
 */
namespace Octopus.Core.Model
{
    public class SensitiveByteArray
    {
        public readonly byte[] Value;

        public SensitiveByteArray(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// Copies every byte into a new array, so changing the clone never changes this instance's
        /// array; a null Value throws.
        /// </summary>
        public SensitiveByteArray DeepClone()
        {
            var result = new byte[Value.Length];
            Array.Copy(Value, result, Value.Length);
            return new SensitiveByteArray(result);
        }
    }
}
