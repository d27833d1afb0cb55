/*
 * Converts sensitive-value entries inside step package inputs between an editable form (a
 * SensitiveValue with HasValue and NewValue) and a storage form (an object holding only a base64
 * ciphertext, or null, under the sensitive value property name). All three public methods take
 * their tokens from GetNonBoundSensitiveValueTokens, which asks the schema query for sensitive
 * paths and keeps only tokens that exist and are not plain strings. Each method changes the
 * inputs' JSON in place by replacing tokens and returns the same instance it was given.
 * ReplaceUnchangedSensitiveValues copies tokens from previous inputs verbatim, so a copied token
 * that is already in storage form is later left alone by ToStorageFormat's already-converted
 * check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;
using Serilog;

namespace Octopus.Core.Model.Projects
{
    public class StepPackageInputsService : IStepPackageInputsService
    {
        readonly IStepPackageInputSchemaQuery inputSchemaQuery;
        readonly IMasterKeyEncryption masterKeyEncryption;
        readonly ILogger logger;

        public StepPackageInputsService(IStepPackageInputSchemaQuery inputSchemaQuery, IMasterKeyEncryption masterKeyEncryption, ILogger logger)
        {
            this.inputSchemaQuery = inputSchemaQuery;
            this.masterKeyEncryption = masterKeyEncryption;
            this.logger = logger;
        }

        public StepPackageInputs ToStorageFormat(string id, string version, StepPackageInputs inputs)
        {
            // The sequence is lazy, so each path is looked up only when the loop reaches it, after
            // earlier tokens in this loop have been replaced.
            var tokens = GetNonBoundSensitiveValueTokens(id, version, inputs);
            foreach (var (path, token) in tokens)
            {
                // token.Replace below needs a containing parent, so a root-level token is rejected
                // up front with diagnostic detail.
                if (token.Parent is null)
                    throw new InvalidOperationException(
                        $"This should not occur. We have retrieved a sensitive token from step package inputs, and it has a null parent.{Environment.NewLine}Token: {token}" +
                        $"Environment stack trace: {Environment.StackTrace}.{Environment.NewLine}Stack trace: {new StackTrace()}");

                if (token[PropertyValueConverter.SensitiveValuePropertyName] != null)
                {
                    // The token has already been converted to storage format. We can skip it.
                    var currentPath = path;
                    var currentToken = token;
                    // A null ciphertext is also what this method writes when HasValue is false;
                    // either branch only logs, and the token is left as it is.
                    if (currentToken.Value<string>(PropertyValueConverter.SensitiveValuePropertyName) == null)
                    {
                        logger.Verbose(
                            "This should not occur: we could not locate the encrypted value on the token at path {Path}.\nStack trace: {StackTrace}.",
                            currentPath, new StackTrace());
                    }
                    else
                    {
                        logger.Verbose(
                            "ToStorageFormat found a sensitive value token at path {Path} that has already been converted to storage format. The current value of the token is {Token}",
                            currentPath,
                            currentToken.ToString());
                    }
                    continue;
                }

                // Straight conversion to a json object
                var data = token.ToObject<SensitiveValue>()!;
                // Builds the replacement object {<sensitive property>: ciphertext}. A present
                // NewValue is encrypted with the master key and base64 encoded; a missing value
                // becomes JSON null, which FromStorageFormat turns back into HasValue = false.
                using var jsonTokenWriter = new JTokenWriter();
                jsonTokenWriter.WriteStartObject();
                jsonTokenWriter.WritePropertyName(PropertyValueConverter.SensitiveValuePropertyName);
                jsonTokenWriter.WriteValue(data.HasValue ? masterKeyEncryption.StringToCiphertext(data.NewValue!).ToBase64() : null);
                jsonTokenWriter.WriteEndObject();
                // Flush so the writer's Token holds the completed object before it is used.
                jsonTokenWriter.Flush();
                // Replace swaps the token inside its parent, so the change shows up in the
                // returned inputs.
                token.Replace(jsonTokenWriter.Token!);
            }

            return inputs;
        }

        public StepPackageInputs FromStorageFormat(string id, string version, StepPackageInputs inputs)
        {
            var tokens = GetNonBoundSensitiveValueTokens(id, version, inputs);
            foreach (var (_, token) in tokens)
            {
                var encryptedBase64 = token.Value<string>(PropertyValueConverter.SensitiveValuePropertyName);
                // Inverse of ToStorageFormat: for example, {<prop>: null} becomes {HasValue:
                // false}, and a base64 string is decoded, decrypted and returned as HasValue =
                // true with the plaintext in NewValue.
                var data = encryptedBase64 is null
                               ? new SensitiveValue {HasValue = false}
                               : new SensitiveValue
                                 {
                                     HasValue = true, NewValue = masterKeyEncryption.ToPlaintextString(EncryptedBytes.FromBase64(encryptedBase64))
                                 };
                token.Replace(JToken.FromObject(data));
            }

            return inputs;
        }

        public StepPackageInputs ReplaceUnchangedSensitiveValues(string id, string version, StepPackageInputs inputs, StepPackageInputs previous)
        {
            var tokens = GetNonBoundSensitiveValueTokens(id, version, inputs);
            foreach (var (path, token) in tokens)
            {
                var value = token.ToObject<SensitiveValue>()!;
                // A value marked present but carrying no new text means the caller left it
                // unchanged, so the stored token at the same path is reused.
                if (value.HasValue && value.NewValue is null)
                {
                    // The sensitive value has not changed, so take it from the previous inputs
                    var previousToken = previous.GetTokenAt(path);
                    token.Replace(previousToken);
                }
            }

            return inputs;
        }

        IEnumerable<(string Path, JToken Token)> GetNonBoundSensitiveValueTokens(string id, string version, StepPackageInputs inputs)
        {
            var paths = inputSchemaQuery.GetSensitiveValuePaths(id, version, inputs);
            foreach (var path in paths)
            {
                var token = inputs.GetTokenAt(path);
                // The property pattern skips null tokens (paths with nothing at them) as well as
                // string tokens; every other token type is yielded.
                if (token is {Type: not JTokenType.String})
                    yield return (path, token);
            }
        }
    }
}
