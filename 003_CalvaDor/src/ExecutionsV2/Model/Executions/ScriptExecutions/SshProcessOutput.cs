/*
 * Holds one immutable line of SSH process output: where it came from, its text and when it
 * occurred. Deep cloning and equality come from the generation attributes.
 */
using System;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class SshProcessOutput : IDeepCloneable<SshProcessOutput>, IEquatable<SshProcessOutput>
{
    public SshProcessOutput(
        ProcessOutputSource source,
        string text,
        DateTimeOffset occurred)
    {
        Source = source;
        Occurred = occurred;
        Text = text;
    }

    public ProcessOutputSource Source { get; }
    public DateTimeOffset Occurred { get; }
    public string Text { get; }
}
