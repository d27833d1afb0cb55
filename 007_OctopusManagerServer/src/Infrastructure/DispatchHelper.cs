/*
 * Runs actions either on the WPF UI thread or on the thread pool.
 */
using System;
using System.Windows;

namespace Octopus.Manager.Server.Infrastructure
{
    public class DispatchHelper
    {
        public static void Foreground(Action callback)
        {
            Application.Current.Dispatcher.Invoke(callback); // We are good with a blocking call in the UI
        }

        public static void Background(Action callback)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(a =>
                {
                    try
                    {
                        callback();
                    }
                    catch (Exception ex)
                    {
                        // A failure on the pool thread is thrown again on the UI thread, wrapped
                        // in TargetInvocationException, so the dispatcher's unhandled-exception
                        // handling sees it.
                        Foreground(() =>
                            {
                                throw new System.Reflection.TargetInvocationException(ex);
                            });
                    }
                });
        }
    }
}
