/*
 * Classifies a fingerprint as SHA256 when it begins with the prefix, matched ignoring case so
 * "sha256:..." also counts, and as MD5 for anything else.
 */
using System;

namespace CalvaDor.Orchestration.MachineDiscovery;

public static class FingerPrintFormatIdentifier
{
    public static FingerPrintFormat IdentifyFormatOfFingerPrint(string fingerprint)
    {
        if (fingerprint.StartsWith(Sha256Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return FingerPrintFormat.SHA256;
        }

        return FingerPrintFormat.MD5;
    }

    public static string Sha256Prefix = "SHA256:";
}
