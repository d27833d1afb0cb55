using System;

namespace Octopus.Core.Resources.Forms
{
    /// <summary>
    /// The base rejects values; controls without input, such as Paragraph, keep these defaults, and
    /// a null type means no value.
    /// </summary>
    public abstract class Control
    {
        public virtual object CoerceValue(string value)
        {
            throw new InvalidOperationException("The control does not support values");
        }

        public virtual Type GetNativeValueType()
        {
            return null;
        }
    }
}
