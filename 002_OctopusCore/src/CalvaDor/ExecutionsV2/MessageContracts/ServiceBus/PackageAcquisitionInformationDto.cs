using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// How the package of one package reference (by reference id) was acquired, as name/value pairs.
/// </summary>
public record PackageAcquisitionInformationDto(string ReferenceId, Dictionary<string, string> AcquisitionInformation);
