/*
 * Attribute with no members or constructor arguments, so applying it carries only its presence.
 */
using System;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class ServiceMessageNameAttribute : Attribute
    {
    }
}
