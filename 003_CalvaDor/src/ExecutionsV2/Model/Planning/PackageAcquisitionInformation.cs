/*
 * Holds a reference id and a string-to-string map of acquisition details. The constructor copies
 * the caller's dictionary, so the caller's later changes to it do not show up here.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Infrastructure.Cloners;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.Planning;

[GenerateIDeepCloneable, GenerateIEquatable]
public partial class PackageAcquisitionInformation
{
    public PackageAcquisitionInformation(string referenceId, Dictionary<string, string> acquisitionInformation)
    {
        ReferenceId = referenceId;
        AcquisitionInformation = new(acquisitionInformation);
    }

    public string ReferenceId { get; private set; }
    [DeepCloner<DictionaryStringStringCloner, Dictionary<string, string>>]
    public Dictionary<string, string> AcquisitionInformation { get; private set; }

    /// <summary>
    /// TryAdd keeps the first value for a key: adding "k"="a" and then "k"="b" leaves "a", and no
    /// exception is thrown.
    /// </summary>
    public void AddAcquisitionInformation(string key, string value) => AcquisitionInformation.TryAdd(key, value);
}
