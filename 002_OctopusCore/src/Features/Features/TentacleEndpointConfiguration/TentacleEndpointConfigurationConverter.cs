/*
 * Tells the inherited-class converter base which Tentacle endpoint configuration class to use for
 * each TentacleCommunicationMode, Polling or Listening, read through the CommunicationMode
 * property.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Features.Features.TentacleEndpointConfiguration;

public class TentacleEndpointConfigurationConverter : InheritedClassConverter<Model.Machines.Endpoints.TentacleEndpointConfiguration, TentacleCommunicationMode>
{
    public TentacleEndpointConfigurationConverter()
    {
    }

    /// <summary>
    /// Initialized per instance, unlike the static maps in the other converters, so each converter
    /// object holds its own dictionary.
    /// </summary>
    protected override IDictionary<TentacleCommunicationMode, Type> DerivedTypeMappings { get; } =
        new Dictionary<TentacleCommunicationMode, Type>
        {
            { TentacleCommunicationMode.Polling, typeof(PollingTentacleEndpointConfiguration) },
            { TentacleCommunicationMode.Listening, typeof(ListeningTentacleEndpointConfiguration) }
        };

    protected override string TypeDesignatingPropertyName => "CommunicationMode";
}
