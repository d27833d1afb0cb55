/*
 * Lists the value kinds a variable can take: text, number, boolean, list.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.Variables
{
    public enum VariableDomain
    {
        Text,
        Number,
        Boolean,
        List
    }
}
