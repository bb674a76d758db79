// Stand-in for dktools.EurekaCryptoLic, the maker's licence-file cryptography, which can't be had here.
// It decrypts nothing: LoadEncryptedLicense answers false, GetPlainLicense and GetDecryptedPassword answer null,
// so no licence loads and no stored password or serial can match what they answer.
namespace dktools
{
    public class EurekaCryptoLic
    {
        private string mMasterPassword = string.Empty;
        private string mSerial = string.Empty;
        private string mPublicKey = string.Empty;
        private string mPrivateKey = string.Empty;

        public void SetMasterPassword(string password)
        {
            mMasterPassword = password;
        }

        public void SetSerial(string serial)
        {
            mSerial = serial;
        }

        public void SetRSAKeyStringPair(string publicKey, string privateKey)
        {
            mPublicKey = publicKey;
            mPrivateKey = privateKey;
        }

        public bool LoadEncryptedLicense(string path)
        {
            return false;
        }

        public string GetPlainLicense()
        {
            return null;
        }

        public string GetDecryptedPassword(string password, string masterPassword)
        {
            return null;
        }
    }
}
