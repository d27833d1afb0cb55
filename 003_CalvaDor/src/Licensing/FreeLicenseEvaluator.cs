/*
 * Judges compliance against the free-tier limits by handing the context to a limits evaluator
 * built from them.
 */
namespace CalvaDor.Licensing
{
    public class FreeLicenseEvaluator : ILicenseEvaluator
    {
        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            return new LimitsLicenseEvaluator(LicenseLimitDetails.Free).Evaluate(context);
        }
    }
}
