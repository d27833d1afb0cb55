// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Security.Masking;

/// <summary>
/// Masks the sensitive values in the text given to it and writes the result through its
/// callback; text may be held back until <see cref="Flush"/> (see <see cref="SensitiveDataMask{TArgs}"/>).
/// </summary>
public class SensitiveValueMasker
{
    readonly Action<string> output;
    readonly string[] sensitiveValues;
    readonly SensitiveDataMask<bool> mask;

    public SensitiveValueMasker(Action<string> output, string[]? sensitiveValues, CustomStringMasker? customStringMasker = null)
    {
        this.output = output;
        this.sensitiveValues = sensitiveValues ?? Array.Empty<string>();
        mask = new SensitiveDataMask<bool>(new SensitiveDataMaskState<bool>(), customStringMasker);
    }

    /// <summary>Masks the text; a failure while masking writes the mask alone rather than the text.</summary>
    public void SafeSanitize(string? text)
    {
        try
        {
            mask.ApplyTo(text ?? string.Empty, true, sensitiveValues, (s, _) => output(s));
        }
        catch (Exception)
        {
            output(SensitiveDataMask.Mask);
        }
    }

    public void Flush() => mask.Flush(sensitiveValues, (s, _) => output(s));
}
