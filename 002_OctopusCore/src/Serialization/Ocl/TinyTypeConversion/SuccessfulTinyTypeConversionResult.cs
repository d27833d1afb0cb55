namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    /// <summary>
    /// NewValue replaces the original value wherever the conversion succeeds.
    /// </summary>
    public class SuccessfulTinyTypeConversionResult : ITinyTypeConversionResult
    {
        public SuccessfulTinyTypeConversionResult(string newValue)
        {
            NewValue = newValue;
        }

        public string NewValue { get; }
    }
}
