/*
 * Supplies a bash fragment that checks the target's Java version. The script decodes the embedded
 * test jar into javatest.jar and runs it with the minimum version argument. It uses JAVA_HOME/bin
 * when JAVA_HOME is set, or java from the path otherwise. On a non-zero exit it writes the Java
 * service message and sets PreconditionFailed. On success it exports the bin directory for later
 * fragments such as the Tomcat check.
 */
using CalvaDor.Orchestration.Targets.Ssh;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    public class BashJavaRuntimeTargetPreconditionCheck : JavaRuntimeTargetPreconditionCheck, ISshFacadePreconditionCheck
    {
        public ISshRemoteEndpointFacade SshRemoteEndpointFacade { get; set; }

        /// <summary>
        /// Braces are doubled so the interpolated string yields bash's ${VAR}, and quotes are
        /// doubled for the verbatim literal.
        /// </summary>
        public override string ScriptFragment =>
            $@"JAR_FILE={TestJarBase64}

which base64 &> /dev/null
if [[ $? -ne 0 ]]; then
    echo ""base64 not installed""
    exit 1
fi

echo ${{JAR_FILE}} | base64 -d > javatest.jar

JAVA_BIN=""""
JAVA_CMD=""java -jar javatest.jar {MinimumJavaVersion}""

if [[ -n ""${{JAVA_HOME}}"" ]]; then
    JAVA_BIN=""${{JAVA_HOME}}/bin/""    
    JAVA_CMD=""${{JAVA_HOME}}/bin/${{JAVA_CMD}}""
fi

${{JAVA_CMD}}
RET_VALUE=$?

if [[ $RET_VALUE -ne 0 ]]; then
    echo ""##octopus[{JavaServiceMessage}]""; 
    PreconditionFailed=1;
else
    export OctopusEnvironment_Java_Bin=${{JAVA_BIN}}
fi";

        public override string FailedMessage { get; }

        public override Scripting.ScriptResult ResolvePreconditionFailure()
        {
            throw new System.NotImplementedException("You must have Java 1.8 or later installed on the target machine, and have the java executable on the path or have the JAVA_HOME environment variable defined.");
        }
    }
}
