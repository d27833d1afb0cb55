/*
 * Holds the current master key encryption, starting from the stored one given at construction.
 * ChangeMasterKeyEncryption replaces it for later GetMasterKeyEncryption calls, but callers that
 * kept an earlier result still use the old instance.
 */
namespace Octopus.Core.Security.MasterKey
{
    public class ChangeableMasterKeyEncryptionProvider
    {
        IMasterKeyEncryption masterKeyEncryption;

        public ChangeableMasterKeyEncryptionProvider(StoredMasterKeyEncryption masterKeyEncryption)
        {
            this.masterKeyEncryption = masterKeyEncryption;
        }

        public void ChangeMasterKeyEncryption(IMasterKeyEncryption newMasterKeyEncryption)
        {
            masterKeyEncryption = newMasterKeyEncryption;
        }

        public IMasterKeyEncryption GetMasterKeyEncryption()
        {
            return masterKeyEncryption;
        }
    }
}
