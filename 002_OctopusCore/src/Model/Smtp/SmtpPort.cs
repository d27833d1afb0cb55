/*
 * Wraps an int SMTP port. The constructor rejects values below 0 or above 65535, so every instance
 * is in that range. The value 0 is allowed, and SmtpConfiguration treats it as unconfigured.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Smtp
{
    public class SmtpPort : TinyType<int>, IComparable<SmtpPort>
    {
        const int MaxPort = 65535;

        public SmtpPort(int value) : base(value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "SMTP port cannot be less than 0");
            if (value > MaxPort)
                throw new ArgumentOutOfRangeException(nameof(value), $"SMTP port cannot be greater than {MaxPort}");
        }

        /// <summary>
        /// Builds a new instance on every access.
        /// </summary>
        public static SmtpPort Zero => new(0);

        public static SmtpPort FromPort(int port)
        {
            return new SmtpPort(port);
        }

        /// <summary>
        /// Delegates to the TinyType comparison of the wrapped values.
        /// </summary>
        public int CompareTo(SmtpPort other)
        {
            return base.CompareTo(other);
        }
    }
}
