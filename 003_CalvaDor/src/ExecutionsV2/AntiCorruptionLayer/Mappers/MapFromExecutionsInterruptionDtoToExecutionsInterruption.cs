/*
 * Rebuilds domain interruption objects from their DTOs. Map checks the DTO's runtime type and
 * sends it to one private helper per kind: manual intervention, guidance, Argo CD application sync
 * or pull request completion. Each helper calls the matching domain Create factory with the DTO's
 * fields. The manual intervention and guidance helpers also convert an optional responsible user
 * through the user mapper.
 */
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Users;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsInterruptionDtoToExecutionsInterruption
    {
        public static ExecutionsBaseInterruption Map(ExecutionsInterruptionDto interruption)
        {
            // Unlisted DTO subtypes throw NotSupportedException with the type name. A new
            // interruption kind needs both an arm here and a helper below.
            return interruption switch
            {
                ExecutionsManualInterventionInterruptionDto manualInterventionInterruptionDto => MapToManualInterventionInterruption(manualInterventionInterruptionDto),
                ExecutionsGuidanceInterruptionDto guidanceInterruption => MapToGuidanceInterruption(guidanceInterruption),
                ExecutionsArgoCDApplicationSyncInterruptionDto interruptionDto => MapToArgoCDApplicationSyncInterruption(interruptionDto),
                ExecutionsPullRequestCompletionInterruptionDto interruptionDto => MapToPullRequestCompletionInterruption(interruptionDto),
                _ => throw new NotSupportedException("Interruption type is not supported: " + interruption.GetType().Name)
            };
        }

        private static ExecutionsManualInterventionInterruption MapToManualInterventionInterruption(ExecutionsManualInterventionInterruptionDto interruption)
        {
            // The responsible user is optional, so a null user DTO stays null and is never passed
            // to the user mapper.
            ExecutionsUser? responsibleUser = interruption.ResponsibleUser != null
                ? MapFromExecutionsUserDtoToExecutionsUser.Map(interruption.ResponsibleUser)
                : null;
            
            return ExecutionsManualInterventionInterruption.Create(interruption.Id, interruption.Completed, responsibleUser,
                interruption.CanProceed, interruption.Notes);
        }
        
        private static ExecutionsGuidanceInterruption MapToGuidanceInterruption(ExecutionsGuidanceInterruptionDto guidanceInterruption)
        {
            ExecutionsUser? responsibleUser = guidanceInterruption.ResponsibleUser != null
                ? MapFromExecutionsUserDtoToExecutionsUser.Map(guidanceInterruption.ResponsibleUser)
                : null;

            // Unlike manual intervention, guidance carries an ExternalId and an Outcome instead of
            // CanProceed and Notes. Arguments follow the factory's positional order.
            return ExecutionsGuidanceInterruption.Create(guidanceInterruption.Id, guidanceInterruption.ExternalId, guidanceInterruption.Completed, responsibleUser, guidanceInterruption.Outcome);
        }
        
        private static ExecutionsArgoCDApplicationSyncInterruption MapToArgoCDApplicationSyncInterruption(ExecutionsArgoCDApplicationSyncInterruptionDto interruption)
        {
            // No responsible user is mapped for this kind; only the id, completion flag, outcome
            // and message are copied.
            return ExecutionsArgoCDApplicationSyncInterruption.Create(interruption.Id, interruption.Completed, interruption.Outcome, interruption.Message);
        }

        /// <summary>
        /// This helper is declared to return the base interruption type, while the other helpers
        /// return their concrete types.
        /// </summary>
        private static ExecutionsBaseInterruption MapToPullRequestCompletionInterruption(ExecutionsPullRequestCompletionInterruptionDto interruption)
        {
            return ExecutionsPullRequestCompletionInterruption.Create(interruption.Id, interruption.Completed, interruption.AllPullRequestsCompleted, interruption.AllPullRequestsMerged);
        }
    }
}
