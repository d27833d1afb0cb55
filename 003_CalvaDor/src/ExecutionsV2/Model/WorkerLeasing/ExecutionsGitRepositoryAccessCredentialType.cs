/*
 * Lists four credential kinds with explicit values zero to three, so their numbers stay fixed if
 * the members are reordered.
 */
namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public enum ExecutionsGitRepositoryAccessCredentialType
{
    Anonymous = 0,
    UsernamePassword = 1,
    Reference = 2,
    GitHub = 3
}
