/*
 * Field names and button values for interruption forms, covering manual intervention, guided
 * failure, ArgoCD outcomes and pull request flags; names identify fields and values are what a
 * field may hold.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public static class InterruptionConstants
    {
        public const string NoteFieldName = "Notes";
        public const string InstructionsFieldName = "Instructions";
        /// <summary>
        /// The Result field pairs with the Proceed and Abort button values below.
        /// </summary>
        public const string ManualInterventionResultFieldName = "Result";
        public const string ManualInterventionOkButtonValue = "Proceed";
        public const string ManualInterventionCancelButtonValue = "Abort";

        /// <summary>
        /// The Guidance field pairs with the four guided failure button values below.
        /// </summary>
        public const string GuidedFailureResponseFieldName = "Guidance";
        public const string GuidedFailureRetryButtonValue = "Retry";
        public const string GuidedFailureFailButtonValue = "Fail";
        public const string GuidedFailureIgnoreButtonValue = "Ignore";
        public const string GuidedFailureExcludeButtonValue = "Exclude";
        
        /// <summary>
        /// ArgoCDResult pairs with the Synced, Superseded and Timeout values; ArgoCDMessage is a
        /// separate field.
        /// </summary>
        public const string ArgoCDResultFieldName = "ArgoCDResult";
        public const string ArgoCDSyncedFieldValue = "Synced";
        public const string ArgoCDSupersededFieldValue = "Superseded";
        public const string ArgoCDTimeoutFieldValue = "Timeout";
        public const string ArgoCDMessageFieldName = "ArgoCDMessage";
        
        public const string AllPullRequestsCompletedFieldName = "AllPullRequestsCompleted";
        public const string AllPullRequestsMergedFieldName = "AllPullRequestsMerged";
    }
}
