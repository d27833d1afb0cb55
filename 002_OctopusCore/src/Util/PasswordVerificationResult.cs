/*
 * Three password check outcomes; Bad is 0, so a default value means Bad.
 */
namespace Octopus.Core.Util
{
    public enum PasswordVerificationResult
    {
        Bad,
        Good,
        GoodRequiresUpgrade
    }
}
