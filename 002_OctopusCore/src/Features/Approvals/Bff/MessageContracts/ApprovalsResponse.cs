/*
 * Carries one approval entry: a state, an optional user id, name and comment, and the instant it
 * was recorded.
 */
using NodaTime;

namespace Octopus.Core.Features.Approvals.Bff.MessageContracts
{
    public class ApprovalsResponse
    {
        /// <summary>
        /// Only state and date are non-nullable; user id, name and comment may be null.
        /// </summary>
        public ApprovalsResponse(string state, string? userId, string? name, string? comment, Instant date)
        {
            State = state;
            UserId = userId;
            Name = name;
            Comment = comment;
            Date = date;
        }

        public string State { get; set; }
        public string? UserId { get; set; }
        public string? Name { get; set; }
        public string? Comment { get; set; }
        public Instant Date { get; set; }
    }
}
