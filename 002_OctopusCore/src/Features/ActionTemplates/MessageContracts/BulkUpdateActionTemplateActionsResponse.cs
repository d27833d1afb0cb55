/*
 * Reports the result of a bulk action template update. It holds an outcome string and one result
 * per action, and it can optionally hold a server task id and validation failure messages.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class BulkUpdateActionTemplateActionsResponse
    {
        protected BulkUpdateActionTemplateActionsResponse() { }
        
        public BulkUpdateActionTemplateActionsResponse(string outcome, ActionUpdateResultResource[] results)
        {
            Outcome = outcome;
            Results = results;
        }
        
        [Required]
        public string Outcome { get; set; }
        [Optional]
        public ServerTaskId? TaskId { get; set; }
        /// <summary>
        /// Both arrays start empty. The public constructor replaces Results with its argument,
        /// while ValidationFailures stays empty unless a caller assigns it.
        /// </summary>
        [Required]
        public ActionUpdateResultResource[] Results { get; set; } = Array.Empty<ActionUpdateResultResource>();
        [Optional]
        public string[] ValidationFailures { get; set; } = Array.Empty<string>();
    }
}
