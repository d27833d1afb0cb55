// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Base;
using Octopus.Shared.Security.Masking;

namespace Octopus.Shared.Diagnostics.ExecutionsV2;

/// <summary>
/// What a task log's masker keeps between writes: the values it masks and the messages it holds
/// back. Stored with the task log's state, so a log picked up again masks as before.
/// </summary>
public class SensitiveValueMaskerState<TArgs>
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public SensitiveStringArray SensitiveValues { get; set; } = new(Array.Empty<string>());

    public SensitiveDataMaskState<TArgs> SensitiveDataMaskState { get; set; } = new();
}

/// <summary>
/// Masks each message of a task log before it goes on, with the arguments it came with, to the
/// callback; learns more values as the task runs.
/// </summary>
public class SensitiveValueMasker<TArgs>
{
    readonly Action<string, TArgs> output;
    readonly SensitiveValueMaskerState<TArgs> state;
    readonly object gate = new();

    public SensitiveValueMasker(Action<string, TArgs> output, SensitiveValueMaskerState<TArgs> state)
    {
        this.output = output;
        this.state = state;
    }

    public string[] SensitiveValues
    {
        get
        {
            lock (gate)
            {
                return state.SensitiveValues.Value?.ToArray() ?? Array.Empty<string>();
            }
        }
    }

    public void WithSensitiveValues(IEnumerable<string?> sensitiveValues)
    {
        lock (gate)
        {
            var known = state.SensitiveValues.Value ?? Array.Empty<string>();
            var added = sensitiveValues.Where(v => !string.IsNullOrEmpty(v)).Select(v => v!);
            state.SensitiveValues = known.Concat(added).Distinct(StringComparer.Ordinal).ToSensitiveStringArray();
        }
    }

    public void WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

    /// <summary>Masks the message and hands it on; a failure while masking hands on the mask alone.</summary>
    public void SafeSanitize(string? text, TArgs args)
    {
        lock (gate)
        {
            try
            {
                new SensitiveDataMask<TArgs>(state.SensitiveDataMaskState).ApplyTo(text ?? string.Empty, args, SensitiveValues, output);
            }
            catch (Exception)
            {
                state.SensitiveDataMaskState.DeferredActionArgs.Clear();
                output(SensitiveDataMask.Mask, args);
            }
        }
    }

    public void Flush()
    {
        lock (gate)
        {
            new SensitiveDataMask<TArgs>(state.SensitiveDataMaskState).Flush(SensitiveValues, output);
        }
    }
}
