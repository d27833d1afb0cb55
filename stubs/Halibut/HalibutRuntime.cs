// Stand-in for the Halibut remote-call library (outside code that no registry here serves): written from this program's calls.
// A server that commands other machines is not rebuilt here: this runtime keeps the trusted thumbprints and the
// settings in-process and opens no connection to an agent, so there is never one to close.
using Halibut.Diagnostics;

namespace Halibut
{
    public interface IHalibutRuntime
    {
        HalibutTimeoutsAndLimits TimeoutsAndLimits { get; }
        void Trust(string clientThumbprint);
        void TrustOnly(IReadOnlyList<string> thumbprints);
        bool IsTrusted(string remoteThumbprint);
        Task DisconnectAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken);
    }

    public class HalibutRuntime : IHalibutRuntime
    {
        readonly HashSet<string> trusted = new(StringComparer.OrdinalIgnoreCase);

        public HalibutRuntime(HalibutTimeoutsAndLimits timeoutsAndLimits = null)
        {
            TimeoutsAndLimits = timeoutsAndLimits ?? HalibutTimeoutsAndLimits.RecommendedValues();
        }

        /// <summary>WebSocket listeners need an OS with HTTP.sys (Windows).</summary>
        public static bool OSSupportsWebSockets => OperatingSystem.IsWindows();

        public HalibutTimeoutsAndLimits TimeoutsAndLimits { get; }

        public void Trust(string clientThumbprint)
        {
            lock (trusted) trusted.Add(clientThumbprint);
        }

        public void TrustOnly(IReadOnlyList<string> thumbprints)
        {
            lock (trusted)
            {
                trusted.Clear();
                foreach (var thumbprint in thumbprints) trusted.Add(thumbprint);
            }
        }

        public bool IsTrusted(string remoteThumbprint)
        {
            lock (trusted) return trusted.Contains(remoteThumbprint);
        }

        /// <summary>No connection to an agent is ever opened in this stand-in, so none is left to close.</summary>
        public Task DisconnectAsync(ServiceEndPoint endpoint, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }
}
