// Plain stand-in for the AWS cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace Octopus.Aws;

public class AwsModule : Module
{
}
