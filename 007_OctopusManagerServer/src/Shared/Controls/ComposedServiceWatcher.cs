/*
 * Presents several service watchers as one bindable object. Each status property folds over every
 * wrapped watcher: IsInstalled and IsRunning need all of them to be true, while CanStart, CanStop
 * and CanRestart need any one. Each command method joins the commands of every watcher, in list
 * order. Property-change events from any watcher are passed on under the same name, so bindings
 * re-read the combined value. Dispose passes through to each wrapped watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.Controls
{
    public class ComposedServiceWatcher : IDisposable, INotifyPropertyChanged
    {
        private readonly IEnumerable<ServiceWatcher> services;

        public ComposedServiceWatcher(IEnumerable<ServiceWatcher> services)
        {
            // Copied to a list so that the subscriptions below and every later fold or enumeration
            // use the same fixed set of watchers.
            this.services = services.ToList();

            foreach (var service in this.services)
            {
                service.PropertyChanged += (sender, args) =>
                {
                    // IsNotRunning is derived and no watcher raises it, so it has to be raised
                    // here whenever IsRunning changes, or bindings to it would go stale.
                    if (args.PropertyName == "IsRunning")
                    {
                        _OnPropertyChanged("IsNotRunning");
                    }

                    _OnPropertyChanged(args.PropertyName);
                };
            }
        }

        public IEnumerable<ServiceWatcher> ServiceWatchers
        {
            get
            {
                return services;
            }
        }

        public bool IsInstalled
        {
            get
            {
                // With no watchers this is true. With two watchers where one is installed and one
                // is not, true && true gives true, then true && false gives false.
                return services.Aggregate(true, (b, watcher) => b && watcher.IsInstalled);
            }
        }

        public bool IsRunning
        {
            get
            {
                // Like IsInstalled, an empty set counts as running, so IsNotRunning is then false.
                return services.Aggregate(true, (b, watcher) => b && watcher.IsRunning);
            }
        }

        public bool IsNotRunning
        {
            get
            {
                return !IsRunning;
            }
        }

        public bool CanStart
        {
            get
            {
                // With no watchers this is false, so nothing can be started.
                return services.Aggregate(false, (b, watcher) => b || watcher.CanStart);
            }
        }

        public bool CanStop
        {
            get
            {
                return services.Aggregate(false, (b, watcher) => b || watcher.CanStop);
            }
        }

        public bool CanRestart
        {
            get
            {
                return services.Aggregate(false, (b, watcher) => b || watcher.CanRestart);
            }
        }

        public void Dispose()
        {
            foreach (var watcher in services)
            {
                watcher.Dispose();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void _OnPropertyChanged(string propertyName = null)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot make the call fail.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<CommandLineInvocation> GetStartCommands()
        {
            // SelectMany is deferred, so each watcher's GetStartCommands runs only when the result
            // is enumerated, and again on every enumeration.
            return services.SelectMany(service => service.GetStartCommands());
        }

        public IEnumerable<CommandLineInvocation> GetStopCommands()
        {
            return services.SelectMany(service => service.GetStopCommands());
        }

        public IEnumerable<CommandLineInvocation> GetRestartCommands()
        {
            return services.SelectMany(service => service.GetRestartCommands());
        }

        public IEnumerable<CommandLineInvocation> GetRepairCommands()
        {
            return services.SelectMany(service => service.GetRepairCommands());
        }

        public IEnumerable<CommandLineInvocation> GetReconfigureCommands(params string[] commandsToRunAfterStopping)
        {
            // The same array of follow-up commands is passed to every watcher.
            return services.SelectMany(service => service.GetReconfigureCommands(commandsToRunAfterStopping));
        }
    }
}
