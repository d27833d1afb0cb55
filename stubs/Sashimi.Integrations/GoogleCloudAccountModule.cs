// Plain stand-in for the Google Cloud account cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace CalvaDor.Extensibility.Sashimi.GoogleCloud.Accounts;

public class GoogleCloudAccountModule : Module
{
}
