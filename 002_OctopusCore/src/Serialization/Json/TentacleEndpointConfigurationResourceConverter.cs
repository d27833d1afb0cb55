/*
 * Tells the shared InheritedClassConverter base which concrete class to create for a tentacle
 * endpoint configuration. CommunicationMode is named as the property that decides. Polling maps to
 * the polling resource and Listening to the listening one; no other mode value has an entry in the
 * mapping.
 */
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.JsonConverters;
using System;
using System.Collections.Generic;

namespace Octopus.Core.Serialization.Json;

/// <summary>
/// Chooses the polling or listening endpoint configuration resource from the CommunicationMode
/// property of the incoming JSON.
/// </summary>
public class TentacleEndpointConfigurationResourceConverter : InheritedClassConverter<TentacleEndpointConfigurationResource, TentacleCommunicationModeResource>
{
    static readonly IDictionary<TentacleCommunicationModeResource, Type> CommunicationModeMappings = new Dictionary<TentacleCommunicationModeResource, Type>
    {
        { TentacleCommunicationModeResource.Polling, typeof(PollingTentacleEndpointConfigurationResource) },
        { TentacleCommunicationModeResource.Listening, typeof(ListeningTentacleEndpointConfigurationResource) }
    };

    protected override IDictionary<TentacleCommunicationModeResource, Type> DerivedTypeMappings => CommunicationModeMappings;
    protected override string TypeDesignatingPropertyName => nameof(TentacleEndpointConfigurationResource.CommunicationMode);
}
