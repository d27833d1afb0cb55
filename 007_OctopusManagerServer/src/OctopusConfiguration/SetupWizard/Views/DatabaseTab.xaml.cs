/*
 * Collects SQL Server connection settings for the shared setup wizard model and fills the server
 * and database drop-downs through discovery that runs off the UI thread. When Next is pressed, it
 * validates the "Database" rule set, tests the connection and, outside cluster mode, can create
 * the database and ask before granting the local system account access. The model serves as both
 * the data context and the holder of validation state. OnNext therefore writes its results onto
 * the model before calling base.OnNext, unless the user declines the grant, which cancels the move
 * directly. Choosing another server empties the database list, so the next drop-down opening
 * rediscovers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Octopus.CoreUtilities.Extensions;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;
using Octopus.Shared.Util;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class DatabaseTab : TabView, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Lists behind the two combo boxes, bound once in the constructor; Discover clears and
        /// refills them in place so those bindings stay attached.
        /// </summary>
        readonly ObservableCollection<string> serverNames = new ObservableCollection<string>();
        readonly ObservableCollection<string> databaseNames = new ObservableCollection<string>();
        readonly OctopusSetupWizardModel model;

        public DatabaseTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            // The model is kept for the code-behind and set as the data context in one statement,
            // so the XAML bindings and OnNext work on the same object.
            DataContext = this.model = model;
            serverCombo.ItemsSource = serverNames;
            databaseCombo.ItemsSource = databaseNames;

            // Joining a cluster expects a database that is already configured, so the intro text
            // differs from a fresh install.
            if (this.model.AddToCluster)
            {
                IntroTextRun.Text =
                    "Select the SQL Server database you would like to connect this instance to. This should be a database that has already been configured for use with Octopus Deploy.";
            }
            else
            {
                IntroTextRun.Text =
                    "Most information stored by your Octopus Deploy server, including projects, releases, deployments and so on, is stored in a Microsoft SQL Server database.";
            }
        }
        
        /// <summary>
        /// Implements IWin32Window so WinForms dialogs such as PropertyDialog can be owned by the
        /// WPF window; the handle is looked up on each access from whichever window currently
        /// contains the tab.
        /// </summary>
        public IntPtr Handle => new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle;

        void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // A WPF PasswordBox password cannot be data-bound, so it is copied into the model on
            // every change.
            model.SqlConfiguration.Password = passwordBox.Password;
        }

        public override void OnNext(CancelEventArgs e)
        {
            // The database rule set is pushed before validating, and the stored storage error from
            // an earlier attempt is cleared so only fresh checks count.
            model.PushRuleSet("Database");
            model.StorageError = null;
            model.Validate();

            if (model.IsValid)
            {
                // The connection test runs synchronously on the UI thread, so the wait cursor is
                // shown only for its duration.
                Mouse.OverrideCursor = Cursors.Wait;
                model.TestSqlConnection();
                Mouse.OverrideCursor = null;
                // Cluster mode checks the Octopus schema on the existing database and skips
                // creation and the account grant.
                if (model.AddToCluster)
                {
                    model.TestOctopusSqlConnection();
                }
                else
                {
                    if (model.DatabaseShouldBeCreated)
                    {
                        var dialogResult = MessageBox.Show(Window.GetWindow(this), $"The database '{databaseCombo.Text}' does not exist. Would you like it to be created automatically?", "Create database", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                        if (dialogResult == MessageBoxResult.OK)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            model.CreateDatabase();
                            // Polls every 300 ms, retesting and revalidating, until the model is
                            // valid or 5 seconds have passed; the body runs at least once, so if
                            // the database shows up on the third pass the wait is about 900 ms.
                            var stopwatch = Stopwatch.StartNew();

                            // SQL may not immediately recognise the new database. For this reason we may need
                            // to wait before testing the connection again.
                            do
                            {
                                Thread.Sleep(TimeSpan.FromMilliseconds(300));
                                model.TestSqlConnection();
                                model.Validate();
                            }
                            while (stopwatch.Elapsed < TimeSpan.FromSeconds(5) && !model.IsValid);
                            Mouse.OverrideCursor = null;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Runs only when the database already exists, and any exception is
                            // swallowed.
                            model.ClearCalvaDorNodes();
                        }
                        catch (Exception)
                        {
                            // We can silently fail here.
                            // If the user doesn't select permissions to make the active server node schema changes when this runs, we not longer know if the logged in user has system access.
                        }
                    }
                    // The grant is only needed for integrated authentication when the service
                    // keeps its default account rather than a custom one.
                    if (model.SqlConfiguration.IsIntegratedAuthentication && model.UseCustomServiceAccount == false)
                    {
                        // Holds the database name the user already approved, compared ignoring
                        // case, so pressing Next again for "Octopus" after approving "octopus"
                        // asks nothing.
                        if (!model.ConfirmedSystemDatabaseGrant.Equals(databaseCombo.Text, StringComparison.OrdinalIgnoreCase))
                        {
                            var dialogResult = MessageBox.Show(Window.GetWindow(this), $"In order to allow Octopus to access the '{databaseCombo.Text}' database, we need to grant database access to the '{SqlServerExpressConfigurer.LocalSystemAccountName}' account. Would you like to continue and grant access?", "Add System account to Database", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                            if (dialogResult != MessageBoxResult.OK)
                            {
                                // Declining cancels navigation and returns before the final
                                // Validate and base.OnNext.
                                e.Cancel = true;
                                return;
                            }
                        }

                        // Stored after approval and also re-stored when the name already matched.
                        model.ConfirmedSystemDatabaseGrant = databaseCombo.Text;
                    }
                }
                // Revalidates after creation and the grant check so base.OnNext sees the latest
                // state.
                model.Validate();
            }

            base.OnNext(e);
        }

        void ServerNameDropDownOpened(object sender, EventArgs e)
        {
            // Discovery is lazy: opening the list only triggers it while the list is empty, and
            // the refresh button forces it.
            if (serverNames.Count == 0)
                DiscoverServers();
        }

        void RefreshServersClicked(object sender, RoutedEventArgs e)
        {
            DiscoverServers();
        }

        void DiscoverServers()
        {
            Discover(serverProgress, serverCombo, refreshServersButton, () => model.SqlConfiguration.DiscoverServers(), serverNames, noServersFound);
        }

        void DatabaseDropDownOpened(object sender, EventArgs e)
        {
            if (databaseNames.Count == 0)
                DiscoverDatabases();
        }

        void RefreshDatabasesClicked(object sender, RoutedEventArgs e)
        {
            DiscoverDatabases();
        }

        void DiscoverDatabases()
        {
            // The current text is captured as the default before Discover overwrites it with the
            // placeholder, so a typed database name comes back after discovery.
            Discover(databasesProgress, databaseCombo, refreshDatabasesButton, () => model.SqlConfiguration.DiscoverDatabases(), databaseNames, noDatabasesFound, databaseCombo.Text);
        }

        void ServerSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Database names belong to the previously selected server, so they are dropped and
            // rediscovered on the next opening.
            databaseNames.Clear();
        }

        /// <summary>
        /// Shows progress, disables databasePanel and clears the results, then runs discovery in
        /// the background; every control update is sent back to the foreground, and the finally
        /// block always restores the panel, the progress bar and the combo text.
        /// </summary>
        void Discover(ProgressBar progress, ComboBox combo, TextBlock button, Func<List<string>> discovery, ObservableCollection<string> results, TextBlock noResultsText, string defaultValue = "")
        {
            progress.Visibility = Visibility.Visible;
            noResultsText.Visibility = Visibility.Collapsed;
            combo.IsDropDownOpen = false;
            // This placeholder is compared literally in the finally block, so the two strings must
            // stay identical.
            combo.Text = "Discovering. Please wait...";
            this.databasePanel.IsEnabled = false;
            results.Clear();
            DispatchHelper.Background(() =>
            {
                try
                {
                    // Runs on the background thread, so the discovery delegate must not touch
                    // controls.
                    var items = discovery();
                    DispatchHelper.Foreground(() =>
                        {
                            if (items.Any())
                            {
                                results.AddRange(items);
                            }
                            else
                            {
                                noResultsText.Visibility = Visibility.Visible;
                            }
                        });
                }
                catch (Exception ex)
                {
                    // Failures are shown in a dialog; the finally block still re-enables the
                    // panel.
                    DispatchHelper.Foreground(() => ErrorDialog.ShowDialog("Discovery failed", ex, false));
                }
                finally
                {
                    DispatchHelper.Foreground(() =>
                        {
                            button.Visibility = Visibility.Visible;
                            combo.Foreground = Brushes.Black;
                            this.databasePanel.IsEnabled = true;
                            progress.Visibility = Visibility.Collapsed;
                            // Text is only replaced when it is blank or still the placeholder;
                            // with no default and results ["A","B"] the first item is selected and
                            // "A" shown, with no results FirstOrDefault gives null, and a default
                            // such as "Octopus" is restored even if it was not discovered.
                            if (string.IsNullOrWhiteSpace(combo.Text) || combo.Text == "Discovering. Please wait...")
                            {
                                if (string.IsNullOrWhiteSpace(defaultValue))
                                {
                                    combo.SelectedIndex = 0;
                                    combo.Text = results.FirstOrDefault();
                                }
                                else
                                {
                                    combo.Text = defaultValue;
                                }
                            }
                        });
                }
            });
        }

        void DownloadSql(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri("https://go.example/downloadsqlserverexpress"));
        }

        void OctopusSqlDocs(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("SQLServer")));
        }

        void AdvancedSqlConnection(object sender, RoutedEventArgs e)
        {
            // The builder is seeded from the current connection string and edited in a property
            // grid; on OK it is parsed back into the model, and its catalog is added to the list
            // and shown even if it was never discovered.
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(model.SqlConfiguration.ConnectionStringProvider.GetConnectionString());
            var dialog = new PropertyDialog("Advanced Connection", builder);
            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                model.SqlConfiguration.ParseConnectionString(builder.ToString());
                databaseNames.Add(builder.InitialCatalog);
                databaseCombo.Text = builder.InitialCatalog;
            }
        }
    }
}
