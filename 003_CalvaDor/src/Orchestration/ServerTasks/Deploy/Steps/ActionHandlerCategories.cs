/*
 * Defines a fixed set of named action handler categories as shared static instances, each built
 * from an identifier, a display name and a number.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps
{
    public class ActionHandlerCategories
    {
        /// <summary>
        /// The numeric third arguments are distinct and rise in declaration order, from 100 for
        /// Featured to 1200 for WindowsServer.
        /// </summary>
        public static readonly ActionHandlerCategory Featured = new ActionHandlerCategory("Featured", "Featured", 100);
        public static readonly ActionHandlerCategory Azure = new ActionHandlerCategory("Azure", "Azure", 500);
        public static readonly ActionHandlerCategory Certificate = new ActionHandlerCategory("Certificate", "Certificate", 700);
        public static readonly ActionHandlerCategory Docker = new ActionHandlerCategory("Docker", "Docker", 800);
        public static readonly ActionHandlerCategory JavaAppServer = new ActionHandlerCategory("JavaAppServer", "Java App Server", 900);
        public static readonly ActionHandlerCategory WindowsServer = new ActionHandlerCategory("WindowsServer", "Windows Server", 1200);
    }
}
