/*
 * Describes the behavioural telemetry settings as exposed to clients: an id, links, a force-enable
 * switch and the event endpoint.
 */
using System.ComponentModel;
using Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[OctopusClientShouldNotImplementThis("Not intended to be modified by users")]
public class BehaviouralTelemetryConfigurationResource : IResource<string>
{
    public string Id { get; set; }

    public LinkCollection Links { get; set; }

    /// <summary>
    /// The settings provider below copies only Id and Endpoint, so through it this value stays
    /// false.
    /// </summary>
    [Description("This setting is intended for local development only. It overrides all other settings (including system-wide Telemetry opt-out), causing Behavioural Analytics events to always be sent")]
    [DisplayName("Force Enable")]
    public bool ForceEnable { get; set; }

    [Description("The endpoint to send Behavioural Analytics events to")]
    [DisplayName("Endpoint")]
    public string Endpoint { get; set; }
}
