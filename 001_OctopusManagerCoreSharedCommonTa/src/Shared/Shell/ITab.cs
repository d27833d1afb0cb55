using System;
using System.ComponentModel;

namespace Octopus.Manager.Core.Shared.Shell {
    /// <summary>
    /// A page of a wizard. The wizard asks it before moving forward or back; setting Cancel on the
    /// arguments keeps the wizard on the page. OnNavigateNext lets the page move the wizard on by itself.
    /// </summary>
    public interface ITab {
        bool IsNextEnabled { get; }

        event Action OnNavigateNext;

        void OnNext(CancelEventArgs e);

        void OnBack(CancelEventArgs e);
    }
}
