/*
 * Extension methods that reshape the algorithm tables of an SSH.NET ConnectionInfo before it is
 * used. One rebuilds the host key table so a chosen algorithm is added first. The other removes
 * every encryption, MAC, host key and key exchange entry that is not on fixed allow-lists.
 */
using Renci.SshNet;
using Renci.SshNet.Security;

namespace CalvaDor.Orchestration;

static class SshConnectionInfoExtensionMethods
{
    /// <summary>
    /// Returns false and leaves the table untouched when the algorithm is absent. Otherwise it
    /// clears the table and re-adds the chosen entry first, then the rest in their former
    /// enumeration order; for example, [a, b, c] with b gives [b, a, c].
    /// </summary>
    public static bool PrioritiseHostKeyAlgorithm(this ConnectionInfo connectionInfo, string algorithm)
    {
        if (!connectionInfo.HostKeyAlgorithms.TryGetValue(algorithm, out var value))
            return false;

        // The snapshot is needed because Clear would otherwise empty the source of the re-add
        // loop.
        var keyValuePairs = connectionInfo.HostKeyAlgorithms.ToList();
        connectionInfo.HostKeyAlgorithms.Clear();
        connectionInfo.HostKeyAlgorithms.Add(algorithm, value);
        foreach (var kv in keyValuePairs.Where(pair => pair.Key != algorithm))
            connectionInfo.HostKeyAlgorithms.Add(kv.Key, kv.Value);

        return true;
    }
    
    /// <summary>
    /// Only removes entries: allowed names the ConnectionInfo lacks are not added, and a table
    /// becomes empty when none of its keys are listed.
    /// </summary>
    public static void UseFipsMode(this ConnectionInfo connectionInfo)
    {
        // Valid algorithms taken from https://docs.oracle.com/javase/8/docs/technotes/guides/security/StandardNames.html
        string[] validEncryptionAlgorithms =
        {
            "aes256-ctr",
            "aes256-cbc",
            "aes192-cbc",
            "aes128-cbc",
            "3des-cbc"
        };

        string[] validMacHashAlgorithms =
        {
            "hmac-sha2-256",
            "hmac-sha2-512",
            "hmac-sha1"
        };

        string[] validHostKeyAlgorithms =
        {
            "ssh-dss",
            "ssh-rsa",
            "rsa-sha2-256",
            "rsa-sha2-512"
        };

        string[] validKeyExchangeAlgorithms =
        {
            "diffie-hellman-group-exchange-sha256",
            "diffie-hellman-group-exchange-sha1",
            "diffie-hellman-group14-sha1",
            "diffie-hellman-group1-sha1"
        };

        // Keys are copied with ToArray so removing from the dictionary does not disturb the
        // enumeration.
        foreach (var key in connectionInfo.Encryptions.Keys.ToArray())
        {
            if (!validEncryptionAlgorithms.Contains(key))
                connectionInfo.Encryptions.Remove(key);
        }

        foreach (var key in connectionInfo.HmacAlgorithms.Keys.ToArray())
        {
            if (!validMacHashAlgorithms.Contains(key))
                connectionInfo.HmacAlgorithms.Remove(key);
        }

        foreach (var key in connectionInfo.HostKeyAlgorithms.Keys.ToArray())
        {
            if (!validHostKeyAlgorithms.Contains(key))
                connectionInfo.HostKeyAlgorithms.Remove(key);
        }

        foreach (var key in connectionInfo.KeyExchangeAlgorithms.Keys.ToArray())
        {
            if (!validKeyExchangeAlgorithms.Contains(key))
                connectionInfo.KeyExchangeAlgorithms.Remove(key);
        }
    }
}
