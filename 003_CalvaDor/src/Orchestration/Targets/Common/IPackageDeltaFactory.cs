/*
 * BuildSignature returns a string that BuildDelta takes as signatureFilePath; BuildDelta then
 * returns the delta as a stream.
 */
using System.IO;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageDeltaFactory
{
    string BuildSignature(string nearestPackageFilePath, ITaskLog taskLog);
    Stream BuildDelta(string newPackageFilePath, string signatureFilePath, string deltaFileName, ITaskLog taskLog);
}
