/*
 * Checks a machine policy document with FluentValidation rules that run when the validator is
 * invoked. Timeouts need a ten second floor, the retry count must exceed one, and the health
 * check, connectivity, cleanup and update sub-policies must be present. The cron expression,
 * package cache retention policy and timezone are handed to their own validators.
 */
using System;
using FluentValidation;
using Octopus.Core.Model.Policies;

namespace Octopus.Core.Validation;

public class MachinePolicyValidator : AbstractValidator<MachinePolicy>, IDocumentValidator<MachinePolicy>
{
    public MachinePolicyValidator()
    {
        RuleFor(p => p.Name).MustBeAValidName();
        
        // All three timeouts share the same floor, so 9.5 seconds fails and exactly 10 seconds
        // passes.
        RuleFor(p => p.PollingRequestQueueTimeout)
            .Must((timespan) => timespan >= TimeSpan.FromSeconds(10))
            .WithMessage("Polling Request Queue Timeout must be 10 seconds or greater");
        RuleFor(p => p.ConnectionRetryTimeLimit)
            .Must((timespan) => timespan >= TimeSpan.FromSeconds(10))
            .WithMessage("Connection Retry Time Limit must be 10 seconds or greater");
        RuleFor(p => p.ConnectionConnectTimeout)
            .Must((timespan) => timespan >= TimeSpan.FromSeconds(10))
            .WithMessage("Connection Connect Timeout must be 10 seconds or greater");

        // A limit of exactly 1 fails, and 2 is the smallest accepted value.
        RuleFor(p => p.ConnectionRetryCountLimit)
            .Must((count) => count > 1)
            .WithMessage("Connection Retry Count Limit must be greater than 1");

        RuleFor(p => p.MachineHealthCheckPolicy).NotNull();
        RuleFor(p => p.MachineHealthCheckPolicy.PowerShellHealthCheckPolicy).NotNull();
        RuleFor(p => p.MachineHealthCheckPolicy.BashHealthCheckPolicy).NotNull();

        RuleFor(p => p.MachineHealthCheckPolicy.HealthCheckCron)
            .SetValidator(new CronPropertyValidator());
        RuleFor(p => p.MachinePackageCacheRetentionPolicy)
            .SetValidator(new MachinePackageCacheRetentionPolicyValidator());
        // The timezone is required and checked only when a cron expression is set, so a policy
        // without a cron schedule needs no timezone.
        RuleFor(p => p.MachineHealthCheckPolicy.HealthCheckCronTimezone)
            .NotEmpty()
            .SetValidator(new TimezonePropertyValidator())
            .When(p => !string.IsNullOrEmpty(p.MachineHealthCheckPolicy.HealthCheckCron));
        RuleFor(p => p.MachineConnectivityPolicy).NotNull();
        RuleFor(p => p.MachineCleanupPolicy).NotNull();
        RuleFor(p => p.MachineUpdatePolicy).NotNull();
    }
}
