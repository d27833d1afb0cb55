/*
 * Declares a string tiny type that compares case-insensitively and implements IIdOrNameTinyType.
 */
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Machines;

public class DeploymentTargetIdOrName(string value) : CaseInsensitiveStringTinyType(value), IIdOrNameTinyType;
