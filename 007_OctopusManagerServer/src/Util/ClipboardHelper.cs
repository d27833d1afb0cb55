using System.Threading;
using System.Windows;


namespace Octopus.Manager.Server.Util
{
    static class ClipboardHelper
    {
        public static void SetText(string text)
        {
            // work around issue in clipboard where first time it is called and it throws an exception is on a background thread id.
            for (var i = 0; i < 9; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return;
                }
                catch
                {
                    // thread wasn't yet ready so fall through and try again
                }

                // Nine guarded attempts 10 ms apart add up to about 90 ms of waiting.
                Thread.Sleep(10);
            }

            // The last attempt is unguarded, so a persistent failure reaches the caller.
            Clipboard.SetText(text);
        }
    }
}
