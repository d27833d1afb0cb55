/*
 * Runs an action callback and reruns it after failures. The retry limit and the backoff interval
 * come from action-indexed variables in the snapshot. The current attempt count is written into
 * the target manifest's variable collection before the first run and after each failure, so a
 * retried callback can read it. Halibut client failures propagate at once, and other exceptions
 * are retried until the attempt count exceeds the limit.
 */
using System.Globalization;
using Halibut;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks;

public class ActionRetry(IClock clock) : IActionRetry
{
    public async Task Execute(Func<CancellationToken, Task> callback, ITaskLog taskLog, TargetManifest targetManifest, IActionAndTargetScopedVariables variablesSnapshot, PlannedAction action, CancellationToken cancellationToken)
    {
        // Check for variable for number of retries and retry delay
        var maximumRetriesVariableName =
            SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.AutoRetry.MaximumCount, action.Name);
        var retryIntervalVariableName =
            SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.AutoRetry.MinimumBackoff, action.Name);

        // A missing or non-integer count gives 0, so the first failure is rethrown; a negative
        // count does the same.
        var maximumRetries = int.TryParse(variablesSnapshot.Get(maximumRetriesVariableName), out var value) ? value : 0;
        // Falls back to 15 seconds when the backoff variable is absent or not an integer.
        var retryIntervalInSeconds = int.TryParse(variablesSnapshot.Get(retryIntervalVariableName), out var interval)
            ? interval
            : 15;
        var retryInterval = TimeSpan.FromSeconds(retryIntervalInSeconds);
        var retryAttempts = 0;
        var rollBackCurrentCountVariableName =
            SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.AutoRetry.CurrentCount, action.Name);
        targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(rollBackCurrentCountVariableName,
            new PropertyValue(retryAttempts.ToString())));

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (retryAttempts > 0)
                    taskLog.Info($"Retry (attempt {retryAttempts})");

                await callback(cancellationToken);

                break;
            }
            catch (HalibutClientException)
            {
                throw;
            }
            catch (Exception e)
            {
                // With a limit of 2, the first failure makes 1 and retries at once, the second
                // makes 2 and retries after the interval, and the third makes 3 and rethrows, so
                // the callback runs at most limit plus one times.
                retryAttempts++;
                if (retryAttempts > maximumRetries)
                {
                    throw;
                }

                taskLog.Info(e.PrettyPrint());
                targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(rollBackCurrentCountVariableName,
                    new PropertyValue(retryAttempts.ToString())));

                // The first retry starts immediately and only later retries wait. The WaitSeconds
                // entry carries the round-trip UTC time at which the wait ends.
                if (retryAttempts > 1)
                {
                    taskLog.Info($"Wait for {retryInterval.TotalSeconds} seconds");
                    taskLog.Write(LogCategory.WaitSeconds,
                        $"{clock.GetUtcTime().Add(retryInterval).ToString("O", CultureInfo.InvariantCulture)}");

                    await Task.Delay(retryInterval, cancellationToken);
                }
            }
        }
    }
}
