// Stand-in for the OpenFeature SDK (outside code that no registry here serves): written from this program's calls.
using OpenFeature.Model;

namespace OpenFeature
{
    /// <summary>A client that evaluates feature flags against the evaluation context it holds.</summary>
    public interface IFeatureClient
    {
        void SetContext(EvaluationContext? context);
    }
}

namespace OpenFeature.Model
{
    /// <summary>Named values (the user, the request) that flag rules can target.</summary>
    public sealed class EvaluationContext
    {
        readonly IReadOnlyDictionary<string, string?> values;

        internal EvaluationContext(IReadOnlyDictionary<string, string?> values)
        {
            this.values = values;
        }

        public static EvaluationContextBuilder Builder() => new();

        internal string? GetValue(string key) => values.TryGetValue(key, out var value) ? value : null;
    }

    public sealed class EvaluationContextBuilder
    {
        readonly Dictionary<string, string?> values = new();

        /// <summary>Sets a value; setting the same key again replaces it.</summary>
        public EvaluationContextBuilder Set(string key, string? value)
        {
            values[key] = value;
            return this;
        }

        public EvaluationContext Build() => new(new Dictionary<string, string?>(values));
    }
}
