/*
 * A headered items control whose look comes from a default style keyed to its own type. It also
 * adds a Target property that can hold any object and starts as null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Octopus.Manager.Server.Shared.Controls
{
    public class ControlGroup : HeaderedItemsControl
    {
        static ControlGroup()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ControlGroup), new FrameworkPropertyMetadata(typeof(ControlGroup)));
        }

        public object Target
        {
            get { return GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        /// <summary>
        /// Registered as a dependency property so that markup can bind or style it.
        /// </summary>
        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register(
                "Target",
                typeof(object),
                typeof(ControlGroup),
                new PropertyMetadata(null)
            );
    }
}
