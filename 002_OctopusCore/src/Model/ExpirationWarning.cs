/*
 * Escalating expiry warning levels, from none to expired.
 */
namespace Octopus.Core.Model
{
    public enum ExpirationWarning
    {
        None,
        FirstWarning,
        SecondWarning,
        Expired
    }
}
