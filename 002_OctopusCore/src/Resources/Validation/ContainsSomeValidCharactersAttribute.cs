/*
 * Declares a marker attribute with no members or logic of its own.
 */
using System;

namespace Octopus.Core.Resources.Validation;

public class ContainsSomeValidCharactersAttribute : Attribute
{
}
