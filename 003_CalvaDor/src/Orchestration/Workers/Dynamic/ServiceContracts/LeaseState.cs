/*
 * Lists the states a dynamic worker lease can be in, including Unknown.
 */
namespace CalvaDor.Orchestration.Workers.Dynamic.ServiceContracts
{
    public enum LeaseState
    {
        Provisioning,
        ConfiguringTrust,
        Leased,
        Unknown,
    }
}
