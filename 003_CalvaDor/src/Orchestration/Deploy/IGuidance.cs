/*
 * Configures guidance through an enabled flag and related document ids, and executes a callback.
 */
using System;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IGuidance
    {
        void Enabled(bool isEnabled);
        void RelatedTo(params string[] documentIds);
        void Execute(Action callback);
    }
}
