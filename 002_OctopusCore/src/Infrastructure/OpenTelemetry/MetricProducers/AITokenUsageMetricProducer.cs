/*
 * Creates a fixed set of AI usage instruments on the injected meter and exposes them as read-only
 * properties, so calling code records token counts, request outcomes, durations, tool calls,
 * finish reasons and errors itself. None of the instruments is observable and UpdateMetrics does
 * nothing, so a value appears only when some caller adds or records it.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class AITokenUsageMetricProducer : IMetricProducer
    {
        public AITokenUsageMetricProducer(Meter meter)
        {
            PromptTokens = meter.CreateCounter<int>("octopus_ai_tokens_prompt_total",
                "tokens",
                "The total number of prompt tokens consumed by AI features.");

            CompletionTokens = meter.CreateCounter<int>("octopus_ai_tokens_completion_total",
                "tokens",
                "The total number of completion tokens consumed by AI features.");

            // This counter is independent of the prompt and completion counters and nothing here
            // sums them, so a caller recording 300 prompt and 50 completion tokens must also add
            // 350 here for the three totals to agree.
            TotalTokens = meter.CreateCounter<int>("octopus_ai_tokens_total",
                "tokens",
                "The total number of tokens (prompt + completion) consumed by AI features.");

            RequestsTotal = meter.CreateCounter<int>("octopus_ai_requests_total",
                "requests",
                "The total number of AI requests.");

            RequestsSuccess = meter.CreateCounter<int>("octopus_ai_requests_success_total",
                "requests",
                "The total number of successful AI requests.");

            RequestsFailed = meter.CreateCounter<int>("octopus_ai_requests_failed_total",
                "requests",
                "The total number of failed AI requests.");

            // Durations go in as doubles in seconds, so a request that took 1,250 ms is recorded
            // as 1.25.
            RequestDuration = meter.CreateHistogram<double>("octopus_ai_requests_duration_seconds",
                "seconds",
                "The duration of AI requests in seconds.");

            ToolCalls = meter.CreateCounter<int>("octopus_ai_tool_calls_total",
                "calls",
                "The total number of AI tool/plugin calls.");

            // The ToolCalls counter accumulates across all requests, but this histogram takes one
            // value per request, so three requests with 0, 2 and 5 calls give a distribution
            // rather than a single total of 7.
            ToolCallsPerRequest = meter.CreateHistogram<int>("octopus_ai_tool_calls_per_request",
                "calls",
                "The number of tool calls per AI request.");

            // No tag is attached at creation, so telling finish reasons apart depends on tags
            // passed with each Add.
            FinishReason = meter.CreateCounter<int>("octopus_ai_finish_reason_total",
                "occurrences",
                "The count of different finish reasons from LLM responses.");

            RateLimitErrors = meter.CreateCounter<int>("octopus_ai_rate_limit_errors_total",
                "errors",
                "The total number of rate limit (429) errors encountered.");

            Errors = meter.CreateCounter<int>("octopus_ai_errors_total",
                "errors",
                "The total number of errors encountered during AI requests.");
        }

        public Counter<int> PromptTokens { get; }

        public Counter<int> CompletionTokens { get; }

        public Counter<int> TotalTokens { get; }

        public Counter<int> RequestsTotal { get; }

        public Counter<int> RequestsSuccess { get; }

        public Counter<int> RequestsFailed { get; }

        public Histogram<double> RequestDuration { get; }

        public Counter<int> ToolCalls { get; }

        public Histogram<int> ToolCallsPerRequest { get; }

        public Counter<int> FinishReason { get; }

        public Counter<int> RateLimitErrors { get; }

        public Counter<int> Errors { get; }

        /// <summary>
        /// Returns an already completed task; there is no polled state to refresh.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
