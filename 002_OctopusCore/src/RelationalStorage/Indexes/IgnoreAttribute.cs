/*
 * Marks a property that OrderedSerializableProperties skips, so row mapping never fills it.
 */
using System;

namespace Octopus.Core.RelationalStorage.Indexes;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class IgnoreAttribute : Attribute { }
