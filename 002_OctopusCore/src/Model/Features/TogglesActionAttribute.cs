/*
 * Marks a property with an action type string; AllowMultiple lets one property carry several
 * action types.
 */
using System;

namespace Octopus.Core.Model.Features
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class TogglesActionAttribute : Attribute
    {
        public TogglesActionAttribute(string actionType)
        {
            ActionType = actionType;
        }

        public string ActionType { get; }
    }
}
