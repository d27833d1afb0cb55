/*
 * Builds Json.NET converters that transform step package inputs on their way to and from storage
 * for four step-package-capable types. The factory creates one storage converter per type. They
 * share a factory method that builds a new StepPackageInputsService bound to the given master key
 * encryption on every call. On write, items from a step package are cloned and converted with
 * ToStorageFormat before serialization, so the live object keeps its inputs; other items are
 * written as they are. On read, the object is deserialized and, when it has inputs,
 * FromStorageFormat is applied in place. StepPackageInputsJsonConverter maps StepPackageInputs to
 * and from its raw JSON object.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.StepPackages;
using Octopus.Data.Model.Cloning;
using Serilog;

namespace Octopus.Core.Model.Projects
{
    public class StepPackageInputsJsonConverterFactory : IStepPackageInputsJsonConverterFactory
    {
        readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;
        readonly IStepPackageInputsJsonSerializer stepPackageInputsJsonSerializer;
        readonly ILogger logger;

        public StepPackageInputsJsonConverterFactory(
            IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
            IStepPackageInputsJsonSerializer stepPackageInputsJsonSerializer,
            ILogger logger)
        {
            this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
            this.stepPackageInputsJsonSerializer = stepPackageInputsJsonSerializer;
            this.logger = logger;
        }

        public JsonConverter[] CreateStepPackageInputsJsonConverters(IMasterKeyEncryption encryption)
        {
            // Local function, so each call creates a new service that captures this call's
            // encryption; each converter invokes it once per transformed read or write.
            IStepPackageInputsService FactoryMethod() => new StepPackageInputsService(stepPackageInputSchemaQuery, encryption, logger);

            return new JsonConverter[]
            {
                new StepPackageInputsContainerStorageJsonConverter<DeploymentAction>(FactoryMethod, stepPackageInputsJsonSerializer),
                new StepPackageInputsContainerStorageJsonConverter<StepPackageEndpoint>(FactoryMethod, stepPackageInputsJsonSerializer),
                new StepPackageInputsContainerStorageJsonConverter<ActionTemplate>(FactoryMethod, stepPackageInputsJsonSerializer),
                new StepPackageInputsContainerStorageJsonConverter<CommunityActionTemplate>(FactoryMethod, stepPackageInputsJsonSerializer)
            };
        }
    }

    /// <summary>
    /// Passes the value straight to the given Json.NET serializer.
    /// </summary>
    public class StepPackageInputsJsonSerializer : IStepPackageInputsJsonSerializer
    {
        public void Serialize(JsonWriter writer, IMayBeFromAStepPackage value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }

    public interface IStepPackageInputsJsonSerializer
    {
        void Serialize(JsonWriter writer, IMayBeFromAStepPackage value, JsonSerializer serializer);
    }

    /// <summary>
    /// Binds the base converter to storage: writes turn inputs into storage format and reads turn
    /// them back, each using the item's step package id and version.
    /// </summary>
    public class StepPackageInputsContainerStorageJsonConverter<T> : StepPackageInputsContainerJsonConverter<T> where T : IMayBeFromAStepPackage
    {
        public StepPackageInputsContainerStorageJsonConverter(Func<IStepPackageInputsService> stepPackageInputsServiceFactory, IStepPackageInputsJsonSerializer stepPackageInputsJsonSerializer) :
            base(stepPackageInputsServiceFactory,
                 stepPackageInputsJsonSerializer,
                 (s, c) => s.ToStorageFormat(c.StepPackageId, c.StepPackageVersion, c.Inputs),
                 (s, c) => s.FromStorageFormat(c.StepPackageId, c.StepPackageVersion, c.Inputs))
        {
        }
    }

    /// <summary>
    /// The transformers return nothing, so they work by changing the item they are given.
    /// </summary>
    public abstract class StepPackageInputsContainerJsonConverter<T> : JsonConverter<T> where T : IMayBeFromAStepPackage
    {
        readonly Func<IStepPackageInputsService> stepPackageInputsServiceFactory;
        readonly IStepPackageInputsJsonSerializer stepPackageInputsJsonSerializer;
        readonly Action<IStepPackageInputsService, IMayBeFromAStepPackage> serializationTransformer;
        readonly Action<IStepPackageInputsService, IMayBeFromAStepPackage> deserializationTransformer;

        protected StepPackageInputsContainerJsonConverter(
            Func<IStepPackageInputsService> stepPackageInputsServiceFactory,
            IStepPackageInputsJsonSerializer stepPackageInputsJsonSerializer,
            Action<IStepPackageInputsService, IMayBeFromAStepPackage> serializationTransformer,
            Action<IStepPackageInputsService, IMayBeFromAStepPackage> deserializationTransformer)
        {
            this.stepPackageInputsServiceFactory = stepPackageInputsServiceFactory;
            this.stepPackageInputsJsonSerializer = stepPackageInputsJsonSerializer;
            this.serializationTransformer = serializationTransformer;
            this.deserializationTransformer = deserializationTransformer;
        }

        public override void WriteJson(JsonWriter writer, T value, JsonSerializer serializer)
        {
            // The copy lacks this converter, so the nested Serialize call does not re-enter
            // WriteJson and recurse.
            var copyOfSerializer = serializer.WithoutConverter(this);
            if (value.IsFromStepPackage())
            {
                var enumerable = copyOfSerializer.Converters.ToArray();
                var jsonSerializerSettings = new JsonSerializerSettings
                {
                    Converters = enumerable,
                    ContractResolver = new PrivateMemberContractResolver()
                };
                // Transforms a clone rather than value, so the in-memory object keeps its original
                // inputs. Types without DeepClone are cloned by a JSON round trip that includes
                // private members and the remaining converters.
                var clone = value is IDeepCloneable<T> t ? t.DeepClone() : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, jsonSerializerSettings), jsonSerializerSettings);
                serializationTransformer(stepPackageInputsServiceFactory(), clone);
                stepPackageInputsJsonSerializer.Serialize(writer, clone, copyOfSerializer);
            }
            else
            {
                // Items not from a step package are written with no input transformation.
                stepPackageInputsJsonSerializer.Serialize(writer, value, copyOfSerializer);
            }
        }

        public override T ReadJson(JsonReader reader, Type objectType, T existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Reads the whole token first, then deserializes it without this converter to avoid
            // recursion.
            var jToken = JToken.ReadFrom(reader);
            var model = jToken.ToObject<T>(serializer.WithoutConverter(this))!;

            // A null item, or one without inputs, is returned as it is, so the transformer never
            // sees null Inputs.
            if (model is null || model.Inputs is null)
            {
                return model;
            }

            // Unlike WriteJson, this changes the freshly built model directly, since nothing else
            // holds it yet.
            deserializationTransformer(stepPackageInputsServiceFactory(), model);
            return model;
        }
    }

    /// <summary>
    /// Writes the wrapped object as plain JSON and reads a JSON object back into a new wrapper;
    /// null maps to null in both directions.
    /// </summary>
    public class StepPackageInputsJsonConverter : JsonConverter<StepPackageInputs>
    {
        public override void WriteJson(JsonWriter writer, StepPackageInputs value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            serializer.Serialize(writer, value.Value);
        }

        public override StepPackageInputs ReadJson(JsonReader reader, Type objectType, StepPackageInputs existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            // JObject.Load needs the current token to be an object, so arrays or scalars fail
            // here.
            return new StepPackageInputs(JObject.Load(reader));
        }
    }
}
