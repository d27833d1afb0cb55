/*
 * Base for form controls. Each control reports its type, but only those that override CoerceValue
 * accept a value; the rest throw and report a null native type.
 */
using System;

namespace CalvaDor.MessageContracts.Features.Forms
{
    public abstract class Control
    {
        public abstract FormElementControlType Type { get; }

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
