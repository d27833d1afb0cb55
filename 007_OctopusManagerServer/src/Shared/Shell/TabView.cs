using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Octopus.Manager.Core.Shared.Shell;
using Octopus.Manager.Server.Infrastructure;

namespace Octopus.Manager.Server.Shared.Shell
{
    /// <summary>
    /// One page of a TabbedWizard. Moving on validates the page's view model (its DataContext) with
    /// the rule set named like the page's Header; an invalid model keeps the wizard on the page.
    /// </summary>
    public class TabView : UserControl, ITab
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(TabView), new PropertyMetadata(string.Empty));

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public virtual bool IsNextEnabled => true;

        public event Action OnNavigateNext;

        protected void NavigateNext()
        {
            OnNavigateNext?.Invoke();
        }

        public virtual void OnNext(CancelEventArgs e)
        {
            if (e.Cancel || DataContext is not ViewModel model || model.Validator == null)
                return;

            model.PushRuleSet(Header);
            model.Validate();
            if (model.IsValid)
                return;

            e.Cancel = true;
            MessageBox.Show(Window.GetWindow(this), model.Error, Header, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public virtual void OnBack(CancelEventArgs e)
        {
        }
    }
}
