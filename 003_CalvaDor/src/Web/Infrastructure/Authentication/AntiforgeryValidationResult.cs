/*
 * Carries the outcome of an antiforgery check: whether the request is valid, the identification
 * token on success, and a failure reason otherwise. Because the constructor is private, instances
 * come only from the NotRequired field and the Successful and Failed factories. Equality compares
 * all three values.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AntiforgeryValidationResult
    {
        /// <summary>
        /// Valid with no token and no reason, so it never equals a Successful result, which always
        /// carries a token.
        /// </summary>
        public static AntiforgeryValidationResult NotRequired = new AntiforgeryValidationResult(true);

        AntiforgeryValidationResult(bool isValidRequest, Guid? identificationToken = null, string failureReason = null)
        {
            IsValidRequest = isValidRequest;
            IdentificationToken = identificationToken;
            FailureReason = failureReason;
        }

        public Guid? IdentificationToken { get; }
        public bool IsValidRequest { get; }
        public string FailureReason { get; }

        public static AntiforgeryValidationResult Successful(Guid identificationToken)
        {
            return new AntiforgeryValidationResult(true, identificationToken);
        }

        public static AntiforgeryValidationResult Failed(string reason)
        {
            return new AntiforgeryValidationResult(false, null, reason);
        }

        protected bool Equals(AntiforgeryValidationResult other)
        {
            return IdentificationToken.Equals(other.IdentificationToken) && IsValidRequest == other.IsValidRequest && string.Equals(FailureReason, other.FailureReason);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so a derived instance never equals a base
            // instance.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((AntiforgeryValidationResult)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiply-by-397 mixing wrap on overflow instead of throwing.
                // A null token hashes to 0, and a null reason adds 0.
                var hashCode = IdentificationToken.GetHashCode();
                hashCode = (hashCode * 397) ^ IsValidRequest.GetHashCode();
                hashCode = (hashCode * 397) ^ (FailureReason != null ? FailureReason.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(AntiforgeryValidationResult left, AntiforgeryValidationResult right)
        {
            // Static object.Equals returns true for two nulls and false when only one side is
            // null, and otherwise calls the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(AntiforgeryValidationResult left, AntiforgeryValidationResult right)
        {
            return !Equals(left, right);
        }
    }
}
