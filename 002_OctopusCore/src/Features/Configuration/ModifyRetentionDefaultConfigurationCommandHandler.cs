/*
 * Changes the retention period in the stored retention default document, gated on the current
 * license. The license document is read and parsed with the registered feature parsers. The
 * retention default is then loaded, changed with the parsed license and written back.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Configuration;

public class ModifyRetentionDefaultConfigurationCommandHandler(
    IDocumentStore<Model.Configuration.RetentionDefaultConfiguration, string> retentionDefaultConfigurations,
    IReadOnlyDocumentStore<License, string> licenseKeys,
    ILicenseFeatureParser[] licenseFeatureParsers)
    : IHandleCommand<ModifyRetentionDefaultConfigurationCommand, ModifyRetentionDefaultConfigurationResponse>
{
    public async Task<ModifyRetentionDefaultConfigurationResponse> Handle(ModifyRetentionDefaultConfigurationCommand command,
                                                                          CancellationToken cancellationToken)
    {
        // A parse failure throws before the retention document is read, so nothing is changed.
        if (!LicenseKey.TryParse(
                await licenseKeys.GetAsync(License.CurrentId, cancellationToken),
                out var licenseKey,
                out var error,
                licenseFeatureParsers))
        {
            throw new Exception("Failed to parse license, unable to set retention default");
        }

        var retentionDefaultConfig = await retentionDefaultConfigurations.GetAsync("retention-default", cancellationToken);
        // ChangeRetentionDays receives the parsed license as well as the requested days. The
        // Update below persists whatever state it leaves.
        retentionDefaultConfig.ChangeRetentionDays(command.RetentionDays, licenseKey);
        await retentionDefaultConfigurations.Update(retentionDefaultConfig, cancellationToken);

        return new ModifyRetentionDefaultConfigurationResponse();
    }
}
