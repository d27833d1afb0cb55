/*
 * Json.NET converter for types that may come from a step package. On write, an object built from a
 * step package is deep-copied, the copy's step package data is passed to the inputs service's
 * ToWireFormat, and the copy is then serialized. Other objects are serialized unchanged. CanRead
 * is false, so Json.NET does not use this converter for reading. If ReadJson is called directly,
 * it returns null or input-less results as read; any other result reaches a transformer that
 * throws NotImplementedException.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using Octopus.Core;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using Newtonsoft.Json;

namespace Octopus.Core.Resources
{
    public class StepPackageInputsContainerWireJsonConverter<T> : JsonConverter<T>
        where T : IMayBeFromAStepPackageResource
    {
        private readonly Func<IStepPackageInputsResourceService> stepPackageInputsServiceFactory;
        private readonly IStepPackageInputsResourceJsonSerializer stepPackageInputsJsonSerializer;

        private readonly Action<IStepPackageInputsResourceService, IMayBeFromAStepPackageResource>
            serializationTransformer;

        private readonly Action<IStepPackageInputsResourceService, IMayBeFromAStepPackageResource>
            deserializationTransformer;
        
        public StepPackageInputsContainerWireJsonConverter(
            IStepPackageInputsResourceService stepPackageInputsService,
            IStepPackageInputsResourceJsonSerializer stepPackageInputsJsonSerializer)
        {
            // Wraps the given service in a factory, so both transformers receive it through the
            // same call.
            stepPackageInputsServiceFactory = () => stepPackageInputsService;
            this.stepPackageInputsJsonSerializer = stepPackageInputsJsonSerializer;

            serializationTransformer = (s, c) => s.ToWireFormat(
                id: c.StepPackageId,
                version: c.StepPackageVersion,
                inputs: c.Inputs);
            deserializationTransformer = (_, _) =>
                throw new NotImplementedException("Transformation from wire format not supported");
        }

        public override bool CanRead => false;

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            // Drops this converter from the serializer, so writing T does not call back into
            // WriteJson endlessly.
            var declaredTypeSerializer = serializer.WithoutConverter(this);

            if (value.IsFromStepPackage())
            {
                // The remaining converters and a private-member resolver let the round trip below
                // carry non-public state too.
                var settings = new JsonSerializerSettings
                {
                    Converters = declaredTypeSerializer.Converters.ToArray(),
                    ContractResolver = new PrivateMemberContractResolver()
                };

                // The serialize-then-deserialize round trip yields a separate object, so the
                // transformation below works on the copy rather than on the caller's value.
                var copy = JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, settings), settings);
                
                // Passes the copy's step package id, version and inputs to the service's
                // ToWireFormat.
                serializationTransformer(stepPackageInputsServiceFactory(), copy);
                
                stepPackageInputsJsonSerializer.Serialize(writer, copy, declaredTypeSerializer);
            }
            else
            {
                stepPackageInputsJsonSerializer.Serialize(writer, value, declaredTypeSerializer);
            }
        }

        public override T ReadJson(JsonReader reader, Type objectType, [CanBeNull] T existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            var declaredTypeSerializer = serializer.WithoutConverter(this);
            var res = JToken.ReadFrom(reader).ToObject<T>(declaredTypeSerializer);

            // A null result, or one without inputs, is returned as read and skips the transformer.
            if (res is null || res.Inputs is null)
            {
                return res;
            }

            deserializationTransformer(stepPackageInputsServiceFactory(), res);

            return res;
        }
    }
}
