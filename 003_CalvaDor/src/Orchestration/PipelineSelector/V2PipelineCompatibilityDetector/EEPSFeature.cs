/*
 * Gives a feature name string its own type, built on a string tiny-type base.
 */
using Octopus.TinyTypes;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

public class EEPSFeature : TinyType<string>
{
    public EEPSFeature(string value) : base(value)
    {
    }
}
