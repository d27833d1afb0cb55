/*
 * Supplies a bash fragment that checks a Tomcat install at the given location. It flags failure
 * when lib/catalina.jar is missing. It then runs Tomcat's ServerInfo class through the Java bin
 * path exported by the Java runtime fragment, and exports the output as the certificate version.
 * Empty output also flags failure.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    public class BashTomcatVersionPreconditionCheck : JavaRuntimeTargetPreconditionCheck
    {
        readonly string tomcatLocation;

        public BashTomcatVersionPreconditionCheck(string tomcatLocation)
        {
            EnsureThat.EnsureArg.IsNotNullOrEmpty(tomcatLocation, nameof(tomcatLocation));
            this.tomcatLocation = tomcatLocation;
        }

        /// <summary>
        /// The missing-jar branch does not exit, so the version command still runs afterwards. An
        /// empty OctopusEnvironment_Java_Bin leaves plain java from the path.
        /// </summary>
        public override string ScriptFragment => $@"if [ ! -f ""{tomcatLocation}/lib/catalina.jar"" ]; then
    echo ""##octopus[stdout-error]""
    echo ""TOMCAT-HTTPS-ERROR-0018: Failed to find the file {tomcatLocation}/lib/catalina.jar http://docs.example/JavaAppDeploy#tomcat-https-error-0018""
    echo ""##octopus[stdout-default]""
    PreconditionFailed=1
fi
export OctopusEnvironment_Tomcat_Certificate_Version=""$(${{OctopusEnvironment_Java_Bin}}java -cp '{tomcatLocation}/lib/catalina.jar' org.apache.catalina.util.ServerInfo)""
echo ""##octopus[stdout-verbose]""
echo $OctopusEnvironment_Tomcat_Certificate_Version
echo ""##octopus[stdout-default]""
if [ -z ""$OctopusEnvironment_Tomcat_Certificate_Version"" ]; then 
    PreconditionFailed=1
fi";

        public override string FailedMessage { get; }

        public override Scripting.ScriptResult ResolvePreconditionFailure()
        {
            throw new NotImplementedException("Failed to extract the version from catalina.jar library.");
        }
    }
}
