/*
 * Binds license entry to the shared wizard model and opens the upgrade and control-center pages.
 * It also watches arrow keys in the license text box for a fixed sequence. That sequence sets
 * model.IsFreeLicense and shows godModeText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Octopus.Manager.Server.Shared.Controls;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class LicenseTab : TabView
    {
        private readonly OctopusSetupWizardModel model;
        
        /// <summary>
        /// Arrow keys are accumulated here; any other key clears the list.
        /// </summary>
        private readonly List<Key> specialKeysPressed = new();
        private readonly string specialKeyCombination = "UpUpDownDownLeftRightLeftRight";
        
        public LicenseTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            DataContext = this.model = model;
        }

        void UpgradeKey(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("LicenseUpgrade")));
        }

        void ControlCenter(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("ControlCenter")));
        }

        void LicenseTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                case Key.Down:
                case Key.Left:
                case Key.Right:
                    specialKeysPressed.Add(e.Key);
                    // The names of all recorded keys are joined and compared as one string, so
                    // exactly eight arrows since the last non-arrow key must match; a ninth arrow
                    // makes the string longer, and it cannot match again until a non-arrow key
                    // clears the list.
                    var buttonsPressed = string.Concat(specialKeysPressed.Select(s => s.ToString()));
                    
                    if (buttonsPressed == specialKeyCombination)
                    {
                        model.IsFreeLicense = true;
                        godModeText.Visibility = Visibility.Visible;
                    }

                    break;
                default:
                    specialKeysPressed.Clear();
                    break;
            }
        }
    }
}
