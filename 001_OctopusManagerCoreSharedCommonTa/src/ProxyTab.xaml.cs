/*
 * Lets a tab edit proxy settings: the username, the password and whether to use the default proxy.
 * The view model copies these from a writable proxy configuration into fields that bindings
 * change. Each setter marks HasChanged and raises change notifications. Save writes the fields
 * back and reloads, and Undo only reloads. The tab uses the view model as its data context and
 * saves through it on the Save button and on next or back navigation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Octopus.Manager.Core.Infrastructure;
using Octopus.Manager.Core.Shared.Shell;

namespace Octopus.Manager.Core.Shared.CommonTabs {
    public class ProxyTabViewModel : ViewModel {
        private readonly Octopus.Shared.Configuration.IWritableProxyConfiguration proxyConfiguration;
        private string proxyUsername;
        private string proxyPassword;
        private bool useDefaultProxy;

        public ProxyTabViewModel(Octopus.Shared.Configuration.IWritableProxyConfiguration proxyConfiguration) {
            this.proxyConfiguration = proxyConfiguration;
            // Loading here makes the fields start as the stored values with HasChanged false.
            Load();
        }

        public string ProxyUsername {
            get { return proxyUsername; }
            set {
                proxyUsername = value;
                // Any assignment marks the tab changed, even one that repeats the current value.
                HasChanged = true;
                OnPropertyChanged("ProxyUsername");
                OnPropertyChanged("HasChanged");
            }
        }

        public string ProxyPassword {
            get { return proxyPassword; }
            set {
                proxyPassword = value;
                HasChanged = true;
                OnPropertyChanged("ProxyPassword");
                OnPropertyChanged("HasChanged");
            }
        }

        public bool UseDefaultProxy {
            get { return useDefaultProxy; }
            set {
                useDefaultProxy = value;
                HasChanged = true;
                OnPropertyChanged("UseDefaultProxy");
                OnPropertyChanged("HasChanged");
            }
        }

        /// <summary>
        /// Setting this directly raises no notification, so the setters and Load raise "HasChanged"
        /// themselves.
        /// </summary>
        public bool HasChanged { get; set; }

        public void Save() {
            // Edits reach the configuration only here, before its own Save persists them.
            proxyConfiguration.CustomProxyUsername = proxyUsername;
            proxyConfiguration.CustomProxyPassword = proxyPassword;
            proxyConfiguration.UseDefaultProxy = useDefaultProxy;

            proxyConfiguration.Save();
            OnPropertyChanged("HasChanged");
            // Reloading after saving shows the stored values and clears HasChanged.
            Load();
        }

        public void Undo() {
            // Unsaved edits are discarded by reading the configuration again.
            Load();
        }

        private void Load() {
            useDefaultProxy = proxyConfiguration.UseDefaultProxy;
            proxyUsername = proxyConfiguration.CustomProxyUsername;
            proxyPassword = proxyConfiguration.CustomProxyPassword;

            HasChanged = false;

            OnPropertyChanged("UseDefaultProxy");
            OnPropertyChanged("ProxyUsername");
            OnPropertyChanged("ProxyPassword");
            OnPropertyChanged("HasChanged");
        }
    }

    /// <summary>
    /// Interaction logic for ProxyTab.xaml
    /// </summary>
    public partial class ProxyTab : ITab {
        public ProxyTab(ProxyTabViewModel viewModel) {
            InitializeComponent();
            // One instance serves the XAML bindings and the click handlers.
            DataContext = ViewModel = viewModel;
        }

        /// <summary>
        /// This is always true, so this tab never blocks moving forward.
        /// </summary>
        public bool IsNextEnabled { get { return true; } }

        protected ProxyTabViewModel ViewModel { get; set; }

        public event Action OnNavigateNext;

        private void SaveClicked(object sender, RoutedEventArgs e) {
            ViewModel.Save();
        }

        private void UndoClicked(object sender, RoutedEventArgs e) {
            ViewModel.Undo();
        }

        public void OnNext(CancelEventArgs e) {
            // Navigation saves even when nothing changed, and leaves e untouched, so it is never
            // cancelled.
            ViewModel.Save();
        }

        public void OnBack(CancelEventArgs e) {
            ViewModel.Save();
        }
    }
}
