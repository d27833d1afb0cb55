/*
 * Picks the constructor used to create instances of a mapped type. A constructor marked with
 * MappingConstructorAttribute wins, even if it is non-public; otherwise the single public
 * parameterless constructor is used. A marked constructor with parameters throws
 * MappingConstructorHasParametersException. Having no usable constructor at all throws
 * NoValidMappingConstructorFoundException. Both exceptions name the type.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Constructor)]
    public class MappingConstructorAttribute : Attribute
    {
        /// <summary>
        /// Example: if a type has a private parameterless constructor marked with the attribute,
        /// that one is returned even when a public parameterless constructor also exists. An
        /// unmarked type with only private constructors throws instead.
        /// </summary>
        public static ConstructorInfo GetMappingConstructor(Type type)
        {
            var constructor = GetConstructorWithMappingConstructorAttribute(type) ?? GetParameterlessConstructor(type);

            if (constructor == null)
            {
                throw new NoValidMappingConstructorFoundException(type);
            }

            return constructor;
        }
        
        private static ConstructorInfo GetConstructorWithMappingConstructorAttribute(Type type)
        {
            var constructors = type.GetConstructors(PublicOrNonPublic);

            // SingleOrDefault throws InvalidOperationException if two constructors carry the
            // attribute, rather than choosing one of them.
            var constructor =
                constructors.Where(HasMappingConstructorAttribute)
                    .SingleOrDefault();

            if (constructor == null)
            {
                return null;
            }

            if (!IsParameterless(constructor))
            {
                throw new MappingConstructorHasParametersException(type);
            }

            return constructor;
        }

        private static ConstructorInfo GetParameterlessConstructor(Type type)
        {
            // Only public constructors are considered here, so an unmarked private parameterless
            // constructor does not count and leads to the not-found exception.
            var constructors = type.GetConstructors(Public);
            return constructors.Where(IsParameterless).SingleOrDefault();
        }

        static BindingFlags Public => BindingFlags.Instance | BindingFlags.Public;

        static BindingFlags PublicOrNonPublic => BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static bool HasMappingConstructorAttribute(ConstructorInfo constructor)
        {
            return constructor.GetCustomAttribute(typeof(MappingConstructorAttribute)) != null;
        }

        static bool IsParameterless(ConstructorInfo constructor)
        {
            return !constructor.GetParameters().Any();
        }
    }

    public class MappingConstructorHasParametersException : Exception
    {
        public MappingConstructorHasParametersException(Type type)
            : base("The MappingConstructorAttribute was applied to a constructor for " + type.FullName + " that contained parameters. This attribute can only be applied to parameterless constructors")
        {
        }
    }

    public class NoValidMappingConstructorFoundException : Exception
    {
        public NoValidMappingConstructorFoundException(Type type)
            : base("No valid mapping constructor found for type " + type.FullName + ". There must be an empty public constructor, or an empty constructor marked with MappingConstructorAttribute")
        {
        }
    }
}
