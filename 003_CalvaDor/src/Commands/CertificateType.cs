/*
 * Names two certificate kinds, Tentacle and Grpc.
 */
namespace CalvaDor.Commands
{
    public enum CertificateType
    {
        Tentacle,
        Grpc
    }
}
