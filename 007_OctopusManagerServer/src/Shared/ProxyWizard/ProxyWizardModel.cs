using System.Collections.Generic;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.ProxyWizard
{
    /// <summary>
    /// The proxy an instance uses for outgoing requests: none, the system's default proxy (with its
    /// own or custom credentials), or a custom proxy. Applying it runs the server's proxy command
    /// and restarts the service.
    /// </summary>
    public class ProxyWizardModel : ViewModel, IScriptableViewModel
    {
        bool useNoProxy;
        bool useDefaultProxy;
        bool useCustomProxy;
        string proxyUsername;
        string proxyPassword;
        string proxyServerHost;
        int proxyServerPort;

        public ProxyWizardModel(string instanceName, IProxyConfiguration configuration)
        {
            InstanceName = instanceName;
            useNoProxy = configuration.ProxyDisabled();
            useCustomProxy = configuration.UsingCustomProxy();
            useDefaultProxy = !useNoProxy && !useCustomProxy;
            proxyUsername = configuration.CustomProxyUsername;
            proxyPassword = configuration.CustomProxyPassword;
            proxyServerHost = configuration.CustomProxyHost;
            proxyServerPort = configuration.CustomProxyPort;
            Validator = CreateValidator();
        }

        public string InstanceName { get; }

        public bool UseNoProxy
        {
            get => useNoProxy;
            set { useNoProxy = value; OnPropertyChanged(); }
        }

        public bool UseDefaultProxy
        {
            get => useDefaultProxy;
            set { useDefaultProxy = value; OnPropertyChanged(); }
        }

        public bool UseCustomProxy
        {
            get => useCustomProxy;
            set { useCustomProxy = value; OnPropertyChanged(); }
        }

        public string ProxyUsername
        {
            get => proxyUsername;
            set { proxyUsername = value; OnPropertyChanged(); }
        }

        public string ProxyPassword
        {
            get => proxyPassword;
            set { proxyPassword = value; OnPropertyChanged(); }
        }

        public string ProxyServerHost
        {
            get => proxyServerHost;
            set { proxyServerHost = value; OnPropertyChanged(); }
        }

        public int ProxyServerPort
        {
            get => proxyServerPort;
            set { proxyServerPort = value; OnPropertyChanged(); }
        }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            var builder = CliBuilder.ForTool(exe, "proxy", InstanceName)
                .Argument("proxyEnable", !UseNoProxy);
            if (UseDefaultProxy)
            {
                builder = builder.Argument("proxyUseDefault", true)
                    .Argument("proxyUsername", ProxyUsername)
                    .Argument("proxyPassword", ProxyPassword);
            }
            else if (UseCustomProxy)
            {
                builder = builder.Argument("proxyUseDefault", false)
                    .Argument("proxyHost", ProxyServerHost)
                    .Argument("proxyPort", ProxyServerPort)
                    .Argument("proxyUsername", ProxyUsername)
                    .Argument("proxyPassword", ProxyPassword);
            }
            yield return builder.Build();
            yield return CliBuilder.RestartService(exe, InstanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }

        static IValidator CreateValidator()
        {
            var validator = new InlineValidator<ProxyWizardModel>();
            validator.RuleSet("Proxy Settings", () =>
            {
                validator.RuleFor(m => m.ProxyServerHost).NotEmpty().When(m => m.UseCustomProxy).WithMessage("Please enter the proxy server's host name");
                validator.RuleFor(m => m.ProxyServerPort).InclusiveBetween(1, 65535).When(m => m.UseCustomProxy).WithMessage("Please enter a port between 1 and 65535");
            });
            return validator;
        }
    }
}
