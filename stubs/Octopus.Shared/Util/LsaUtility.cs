// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
// Account rights belong to Windows' Local Security Authority, a host-OS service: on Windows this
// asks it through advapi32; elsewhere there is no such service and the call fails as unavailable.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Octopus.Shared.Util;

/// <summary>Grants rights such as "SeServiceLogonRight" to Windows accounts.</summary>
public static class LsaUtility
{
    const uint PolicyCreateAccount = 0x00000010;
    const uint PolicyLookupNames = 0x00000800;

    /// <summary>Grants the right (a privilege name such as "SeServiceLogonRight") to the account ("DOMAIN\user"); granting it again changes nothing.</summary>
    public static void SetRight(string accountName, string privilegeName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Account rights are kept by the Windows Local Security Authority, which is not available on this operating system.");
        SetRightOnWindows(accountName, privilegeName);
    }

    [SupportedOSPlatform("windows")]
    static void SetRightOnWindows(string accountName, string privilegeName)
    {
        var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
        var sidBytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(sidBytes, 0);

        var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
        var system = default(LsaUnicodeString);
        Check(LsaOpenPolicy(ref system, ref attributes, PolicyCreateAccount | PolicyLookupNames, out var policy), "open the local security policy");

        var sidHandle = GCHandle.Alloc(sidBytes, GCHandleType.Pinned);
        var rightBuffer = Marshal.StringToHGlobalUni(privilegeName);
        try
        {
            var right = new LsaUnicodeString
            {
                Length = (ushort)(privilegeName.Length * 2),
                MaximumLength = (ushort)((privilegeName.Length + 1) * 2),
                Buffer = rightBuffer
            };
            var rights = new[] { right };
            Check(LsaAddAccountRights(policy, sidHandle.AddrOfPinnedObject(), rights, 1), $"grant {privilegeName} to {accountName}");
        }
        finally
        {
            Marshal.FreeHGlobal(rightBuffer);
            sidHandle.Free();
            LsaClose(policy);
        }
    }

    static void Check(uint status, string what)
    {
        if (status == 0) return;
        var error = (int)LsaNtStatusToWinError(status);
        throw new System.ComponentModel.Win32Exception(error, $"Could not {what}: {new System.ComponentModel.Win32Exception(error).Message}");
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LsaUnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct LsaObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [DllImport("advapi32.dll", PreserveSig = true)]
    static extern uint LsaOpenPolicy(ref LsaUnicodeString systemName, ref LsaObjectAttributes objectAttributes, uint desiredAccess, out IntPtr policyHandle);

    [DllImport("advapi32.dll", PreserveSig = true)]
    static extern uint LsaAddAccountRights(IntPtr policyHandle, IntPtr accountSid, LsaUnicodeString[] userRights, uint countOfRights);

    [DllImport("advapi32.dll")]
    static extern uint LsaClose(IntPtr policyHandle);

    [DllImport("advapi32.dll")]
    static extern uint LsaNtStatusToWinError(uint status);
}
