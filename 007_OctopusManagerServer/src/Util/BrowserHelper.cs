using System;
using System.Diagnostics;

namespace Octopus.Manager.Server.Util
{
    public static class BrowserHelper
    {
        /// <summary>
        /// Opens the address in the user's default browser.
        /// </summary>
        public static void Open(Uri uri)
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
