/*
 * Defines the instruction base type and builds a JSON manifest from instructions. An instruction
 * names its launcher tool and the tools to install. InstructionBuilder opens a JSON array on
 * construction, and each WithInstruction call appends one object. BuildManifest closes the array
 * and stream and returns the UTF-8 text, so it must be the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public abstract class Instruction
    {
        protected Instruction(PlatformAwareDeploymentTool launcherTool)
        {
            LauncherTool = launcherTool;
        }

        /// <summary>
        /// Excluded from serialization; the builder writes the launcher as a separate property
        /// beside the instruction object.
        /// </summary>
        [JsonIgnore]
        public string Launcher => LauncherTool.ToolId;

        protected PlatformAwareDeploymentTool LauncherTool { get; }

        public abstract IEnumerable<PlatformAwareDeploymentTool> ToolsToInstall();
    }

    public class InstructionBuilder : IDisposable
    {
        private readonly JsonSerializerOptions options = new()
        {
            Converters = { new JsonStringEnumConverter(), new JObjectConverterInternal() },
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        
        private readonly MemoryStream stream;
        private readonly Utf8JsonWriter writer;

        public InstructionBuilder()
        {
            stream = new MemoryStream();
            writer = new Utf8JsonWriter(stream);
            writer.WriteStartArray();
        }

        public void WithInstruction(string launcher, Instruction instruction)
        {
            writer.WriteStartObject();
            {
                writer.WriteString("launcher", launcher);
                writer.WritePropertyName("launcherInstructions");

                // Serializing with the runtime type makes derived-class properties such as Command
                // and Inputs appear, not only the base members.
                JsonSerializer.Serialize(writer, instruction, instruction.GetType(), options);
            }
            writer.WriteEndObject();
        }

        public string BuildManifest()
        {
            writer.WriteEndArray();
            
            writer.Flush();
            // MemoryStream.ToArray still works after Close, so the buffer can still be read below.
            stream.Close();

            var manifest = Encoding.UTF8.GetString(stream.ToArray()); 
            return manifest;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            stream.Dispose();
            writer.Dispose();
        }

        private class JObjectConverterInternal : JsonConverter<JObject>
        {
            public override JObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => throw new NotSupportedException();

            /// <summary>
            /// The JObject's own JSON text is embedded as-is, with camel-casing and other options
            /// not applied inside it.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, JObject value, JsonSerializerOptions options)
                => writer.WriteRawValue(value.ToString());
        }
    }
}
