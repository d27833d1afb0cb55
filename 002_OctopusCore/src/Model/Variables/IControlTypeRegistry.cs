/*
 * Lists the known control types and maps a control type name to its variable type.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables;

public interface IControlTypeRegistry
{
    IReadOnlyList<ControlType> AllTypes { get; }
    VariableType GetVariableType(string controlTypeName);
}
