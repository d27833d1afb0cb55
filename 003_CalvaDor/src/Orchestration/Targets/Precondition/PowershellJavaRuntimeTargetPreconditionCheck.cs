/*
 * PowerShell counterpart of the Java runtime check. The script writes the test jar and picks
 * java.exe from JAVA_HOME\bin when that variable exists, or from the path otherwise. It runs the
 * jar with the minimum version and waits for it. A non-zero exit writes the Java service message
 * and sets PreconditionFailed; otherwise the bin directory is stored for the Tomcat fragment.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    public class PowershellJavaRuntimeTargetPreconditionCheck : JavaRuntimeTargetPreconditionCheck
    {
        /// <summary>
        /// If Start-Process throws, the catch leaves $result unset, and its ExitCode then compares
        /// as not equal to 0, so a missing java still takes the failure branch.
        /// SetEnvironmentVariable with two arguments sets the variable for the current process.
        /// </summary>
        public override string ScriptFragment =>
            $@"[IO.File]::WriteAllBytes(""javatest.jar"", [Convert]::FromBase64String(""{TestJarBase64}""))

$JavaCmd=""java.exe""
$JavaBin=""""

if (Test-Path env:JAVA_HOME) {{      
    $JavaCmd=""$env:JAVA_HOME\bin\$JavaCmd""
    $JavaBin=""$env:JAVA_HOME\bin\""
}}

try 
{{
    $result = Start-Process $JavaCmd -ArgumentList ""-jar javatest.jar {MinimumJavaVersion}"" -PassThru -Wait -NoNewWindow
}} 
catch 
{{
    # Ignore the exception
}}


if ($result.ExitCode -ne 0)
{{
    Write-Host ""Failed to locate Java. Exit code was $($result.ExitCode)""
    Write-Host ""##octopus[{JavaServiceMessage}]""
    $PreconditionFailed=1
}}
else
{{
    [Environment]::SetEnvironmentVariable(""OctopusEnvironment_Java_Bin"", $JavaBin)
}}";

        public override string FailedMessage { get; }

        public override Scripting.ScriptResult ResolvePreconditionFailure()
        {
            throw new NotImplementedException("You must have Java 1.8 or later installed on the target machine, and have the java executable on the path or have the JAVA_HOME environment variable defined.");
        }
    }
}
