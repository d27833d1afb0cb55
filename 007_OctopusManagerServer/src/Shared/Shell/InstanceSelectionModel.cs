using System;
using System.Collections.ObjectModel;
using System.Linq;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;

namespace Octopus.Manager.Server.Shared.Shell
{
    /// <summary>
    /// The instances of one application found in the instance store, and the one the user works on.
    /// The selection starts at the default instance (whether or not it exists yet, so a new
    /// installation can be set up under it).
    /// </summary>
    public class InstanceSelectionModel : ViewModel
    {
        readonly ApplicationName applicationName;
        readonly IApplicationInstanceStore instanceStore;
        readonly ObservableCollection<ApplicationInstanceRecord> instances = new ObservableCollection<ApplicationInstanceRecord>();
        string selectedInstance;

        public InstanceSelectionModel(ApplicationName applicationName, IApplicationInstanceStore instanceStore)
        {
            this.applicationName = applicationName;
            this.instanceStore = instanceStore;
            Refresh();
        }

        public event Action SelectionChanged;

        public ObservableCollection<ApplicationInstanceRecord> Instances => instances;

        public string SelectedInstance
        {
            get => selectedInstance;
            set
            {
                if (value == selectedInstance) return;
                selectedInstance = value;
                OnPropertyChanged();
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Reads the instance list again; a selection that no longer exists falls back to the default
        /// instance.
        /// </summary>
        public void Refresh()
        {
            instances.Clear();
            foreach (var instance in instanceStore.ListInstances().OrderBy(i => i.InstanceName))
                instances.Add(instance);

            if (selectedInstance == null || instances.All(i => i.InstanceName != selectedInstance))
                SelectedInstance = ApplicationInstanceRecord.GetDefaultInstance(applicationName);
        }
    }
}
