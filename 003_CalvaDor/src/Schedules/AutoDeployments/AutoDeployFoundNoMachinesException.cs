/*
 * Exception raised when an auto-deployment finds no machines to deploy to.
 */
using System;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class AutoDeployFoundNoMachinesException : Exception
    {
        public AutoDeployFoundNoMachinesException() : base("Auto-deploy found no machines to deploy to.")
        {
        }
    }
}
