using System;

namespace Octopus.Manager.Server.Infrastructure
{
    /// <summary>
    /// Marker attribute for methods; it holds only an optional parameter name and does nothing at
    /// run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        ///<summary>
        /// Creates new <see cref="NotifyPropertyChangedInvocatorAttribute"/> instance.
        ///</summary>
        public NotifyPropertyChangedInvocatorAttribute() {}

        ///<summary>
        /// Creates new <see cref="NotifyPropertyChangedInvocatorAttribute"/> instance with the specified parameter name.
        ///</summary>
        ///<param name="parameterName">Name of the parameter referencing the property name. 
        /// If this parameter is set, the property name can be omitted.</param>
        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        /// <summary>
        /// Null when the parameterless constructor was used.
        /// </summary>
        public string ParameterName { get; private set; }
    }
}
