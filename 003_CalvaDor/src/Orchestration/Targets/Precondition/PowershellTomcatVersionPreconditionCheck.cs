/*
 * PowerShell counterpart of the Tomcat check. When lib\catalina.jar exists, it runs ServerInfo
 * through the Java bin path set by the runtime fragment, showing the output while Tee-Object
 * captures it. Non-empty output is stored as the certificate version. Empty output or a missing
 * jar sets PreconditionFailed, and stdout markers switch the log level around each part.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    public class PowershellTomcatVersionPreconditionCheck : JavaRuntimeTargetPreconditionCheck
    {
        readonly string tomcatLocation;

        public PowershellTomcatVersionPreconditionCheck(string tomcatLocation)
        {
            EnsureThat.EnsureArg.IsNotNullOrEmpty(tomcatLocation, nameof(tomcatLocation));
            this.tomcatLocation = tomcatLocation;
        }

        /// <summary>
        /// Unlike the bash fragment, the version command runs only inside the branch where the jar
        /// was found.
        /// </summary>
        public override string ScriptFragment => $@"Write-Host ""##octopus[stdout-verbose]""
if (Test-Path ""{tomcatLocation}\lib\catalina.jar"") {{
    & ""${{env:OctopusEnvironment_Java_Bin}}java"" -cp ""{tomcatLocation}\lib\catalina.jar"" org.apache.catalina.util.ServerInfo | Tee-Object -Variable TomcatVersion
    Write-Host ""##octopus[stdout-default]""
    if ([string]::IsNullOrEmpty($TomcatVersion)) {{ 
        $PreconditionFailed=1
    }} else {{
        $env:OctopusEnvironment_Tomcat_Certificate_Version=$TomcatVersion
    }}
}} else {{
    Write-Host ""##octopus[stdout-error]""
    Write-Host ""TOMCAT-HTTPS-ERROR-0018: Failed to find the file {tomcatLocation}\lib\catalina.jar http://docs.example/JavaAppDeploy#tomcat-https-error-0018""
    $PreconditionFailed=1
    Write-Host ""##octopus[stdout-default]""
}}";

        public override string FailedMessage { get; }

        public override Scripting.ScriptResult ResolvePreconditionFailure()
        {
            throw new NotImplementedException("Failed to run version.bat from the Tomcat bin folder");
        }
    }
}
