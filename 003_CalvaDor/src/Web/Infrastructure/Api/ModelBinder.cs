/*
 * Turns the current request's JSON body into an object of a requested type and can run the
 * validator registered for that type, storing the outcome on the Nancy context. The body is read
 * once, on first use, and kept as bytes, so Bind can be called repeatedly for different types.
 * BindAndValidate merges new errors into any existing validation result, whereas Validate replaces
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using Nancy.Validation;
using Newtonsoft.Json;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.CoreUtilities;
using Octopus.Diagnostics;
using CalvaDor.Web.Infrastructure.Json;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ModelBinder : IModelBinder
    {
        private readonly ICurrentRequest currentRequest;
        private readonly IModelValidatorLocator modelValidatorLocator;

        public ModelBinder(ICurrentRequest currentRequest, IModelValidatorLocator modelValidatorLocator)
        {
            this.currentRequest = currentRequest;
            this.modelValidatorLocator = modelValidatorLocator;

            // Lazy defers reading the request stream until the first bind; the byte copy lets each
            // later Bind start again from the beginning even though the stream itself has been
            // consumed.
            body = new Lazy<byte[]>(CaptureBody);
        }

        private byte[] CaptureBody()
        {
            using (var ms = new MemoryStream())
            {
                currentRequest.NancyContext.Request.Body.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private readonly Lazy<byte[]> body;

        public Maybe<object> Bind(Type type)
        {
            using (var ms = new MemoryStream(body.Value))
            using (var sr = new StreamReader(ms))
            {
                var serializer = JsonSerializer.CreateDefault(JsonSerialization.GetDefaultSerializerSettings());
                var model = serializer.Deserialize(new JsonTextReader(sr), type);
                // A JSON body that deserializes to null yields None rather than a Some holding
                // null.
                return model == null ? Maybe<object>.None : model.AsSome();
            }
        }

        public Maybe<object> BindAndValidate(Type type)
        {
            var model = Bind(type);
            var validator = modelValidatorLocator.GetValidatorForType(type);
            if (validator != null && model.Some())
            {
                var validationResults = validator.Validate(model.Value, currentRequest.NancyContext);
                // Merging keeps errors already recorded for this request; keys present in both
                // results get their error lists concatenated.
                currentRequest.NancyContext.ModelValidationResult =
                    MergeResults(currentRequest.NancyContext.ModelValidationResult, validationResults);
            }

            return model;
        }

        public void Validate(Type modelType, object instance)
        {
            var validator = modelValidatorLocator.GetValidatorForType(modelType);
            if (validator != null)
            {
                var validationResults = validator.Validate(instance, currentRequest.NancyContext);
                // Unlike BindAndValidate, this overwrites any earlier validation result on the
                // context.
                currentRequest.NancyContext.ModelValidationResult = validationResults;
            }
        }

        static ModelValidationResult MergeResults(params ModelValidationResult[] validationResults)
        {
            var combinedErrors = new Dictionary<string, IList<ModelValidationError>>();

            foreach (var error in validationResults.SelectMany(r => r.Errors))
            {
                var key = error.Key;
                var value = error.Value;
                // Example: results holding Name:[a] and Name:[b], Id:[c] merge into Name:[a, b],
                // Id:[c].
                if (!combinedErrors.ContainsKey(key))
                    combinedErrors.Add(key, new List<ModelValidationError>());

                combinedErrors[key].AddRange(value);
            }

            return new ModelValidationResult(combinedErrors);
        }
    }
}
