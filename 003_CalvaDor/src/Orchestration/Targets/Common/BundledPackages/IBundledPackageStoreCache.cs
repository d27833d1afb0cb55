/*
 * Returns a stream for a package keyed by id, version and compression type. The createPackage
 * callback is given a Stream to write the package into, and taskLog receives logging.
 */
using System;
using System.IO;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages;

public interface IBundledPackageStoreCache
{
    Stream GetOrCreate(string packageId, string version, CompressionType compressionType, Action<Stream> createPackage, ITaskLog taskLog);
}
