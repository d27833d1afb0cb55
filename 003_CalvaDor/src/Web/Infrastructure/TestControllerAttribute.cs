using System;

namespace CalvaDor.Web.Infrastructure
{
    /// <summary>
    /// Marks a controller whose endpoints exist only for tests.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TestControllerAttribute : Attribute
    {
    }
}
