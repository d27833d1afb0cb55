/*
 * Answers package property lookups from a fixed set of acquisition records, keyed by reference id
 * and property name.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.StepPackages;

public class PackageInformationRetriever : IPackageInformationRetriever
{
    private readonly IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation;

    public PackageInformationRetriever(IEnumerable<PackageAcquisitionInformation> packageAcquisitionInformation)
    {
        this.packageAcquisitionInformation = packageAcquisitionInformation;
    }

    /// <summary>
    /// Returns null when no record's ReferenceId equals referenceId. The first match wins, and its
    /// AcquisitionInformation indexer decides what a missing property gives. The sequence is
    /// enumerated again on every call.
    /// </summary>
    public string? GetValue(string referenceId, string property)
    {
        return packageAcquisitionInformation.FirstOrDefault(x => x.ReferenceId.Equals(referenceId))?.AcquisitionInformation[property];
    }
}
