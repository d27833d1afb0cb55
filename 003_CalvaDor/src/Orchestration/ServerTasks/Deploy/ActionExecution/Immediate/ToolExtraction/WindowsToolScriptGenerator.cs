/*
 * Produces a PowerShell snippet that takes write access to a tool's install folder away from the
 * built-in Users group. The snippet is spliced into the extraction scripts after a successful
 * extract. It resolves the BuiltinUsers SID to an account name and stops inheritance while copying
 * inherited rules in as explicit ones. It then removes that account's Allow rules granting
 * CreateFiles or AppendData. PowerShell Core reads the ACL through FileSystemAclExtensions and
 * imports the security module on 7.3 or later. Windows PowerShell uses GetAccessControl. Any error
 * only prints a warning, so the deployment is not failed by hardening, and the finally block
 * restores normal output.
 */
using System;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public class WindowsToolScriptGenerator
    {
        /// <summary>
        /// Generates the script that removes write access for built-in users from the install location for deployment tools.
        /// </summary>
        /// <param name="location">The location where the tool is/will be installed.</param>
        public static string GetHardeningScript(string location)
        {
            // The ACL is re-read after Set-Acl so the rule list being filtered includes the newly
            // explicit copies of inherited rules.
            return @"Write-Host ""##octopus[stdout-verbose]""
$toolPath = """ + location + @"""
try {
    [System.Security.Principal.WellKnownSidType] $wellKnownSid = [System.Security.Principal.WellKnownSidType]::BuiltinUsersSid
    $identifier = New-Object System.Security.Principal.SecurityIdentifier -ArgumentList $wellKnownSid, $null
    $user = $identifier.Translate( [System.Security.Principal.NTAccount])

    Write-Host ""Removing write permissions on $toolPath for $user""

    # Remove inheritance but preserve existing entries
    if ($PSVersionTable.PSEdition -eq 'Core') {
        if ($PSVersionTable.PSVersion.Major -gt 7 -or ($PSVersionTable.PSVersion.Major -eq 7 -and $PSVersionTable.PSVersion.Minor -ge 3)) {
            # FileSystemAclExtensions moved out of the default modules in 7.3
            # https://github.com/PowerShell/PowerShell/issues/18896
            Import-Module Microsoft.PowerShell.Security
        }
        $acl = [System.IO.FileSystemAclExtensions]::GetAccessControl([System.IO.DirectoryInfo]::new($toolPath))
        $acl.SetAccessRuleProtection($true,$true)
        Set-Acl $toolPath -AclObject $acl
        $acl = [System.IO.FileSystemAclExtensions]::GetAccessControl([System.IO.DirectoryInfo]::new($toolPath))
    } else {
        $acl = (Get-Item $toolPath).GetAccessControl('Access')
        $acl.SetAccessRuleProtection($true,$true)
        Set-Acl $toolPath -AclObject $acl
        $acl = (Get-Item $toolPath).GetAccessControl('Access')
    }

    # Remove write access rules
    $writeRules = $acl.Access | ? {($_.IdentityReference -eq $user.Value) -and ($_.AccessControlType -eq 'Allow')} | ? {($_.FileSystemRights -match 'CreateFiles') -or ($_.FileSystemRights -match 'AppendData')}
    foreach ($rule in $writeRules) {
        if ($acl.RemoveAccessRule($rule) -eq $false) {
            throw Exception(""Failed to remove access rule $($rule.FileSystemRights)"")
        }
    }
    Set-Acl $toolPath -AclObject $acl
}
catch {
    Write-Host ""##octopus[stdout-warning]""
    Write-Host ""Something went wrong while securing $($toolPath): $($PSItem.ToString())""
    Write-Host ""The installed tool should work fine, but the path $toolPath may allow unwanted write access.""
}
finally {
    Write-Host ""##octopus[stdout-default]""
}";
        }
    }
}
