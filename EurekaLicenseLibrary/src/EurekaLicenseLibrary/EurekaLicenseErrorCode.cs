/*
 * Defines integer error codes as named constants. Each value is distinct and 3 is never used, so
 * the codes run 1, 2 and 4 through 20. The numbers do not follow declaration order, so any code
 * stored or compared elsewhere must keep its exact value.
 */
using System.Management;

namespace EurekaLicenseLibrary
{
    public static class EurekaLicenseErrorCode
    {
        public const int NO_CLIENT_NAME = 1;
        public const int NO_FINAL_CLIENT_NAME = 2;

        public const int NO_SERIAL_KEY = 4;
        public const int NO_MAC_CODE = 5;

        public const int NO_CONF_MODULE_NAME = 6;

        public const int DLG_IDCANCEL = 7;

        public const int NO_CONNECTION_DB = 10;


        // Errori di caricamento
        public const int ERROR_LOAD_CLIENT_DB = 11;
        public const int DUPLICATEKEY_SAVE_KEY_DB = 13;
        public const int ERROR_LOAD_CONF_MODULE_DB = 14;
        public const int NO_KEY_DB = 15;

        public const int ERROR_LOAD_KEY_DB = 16;

        public const int DUPLICATEKEY_SAVE_CLIENT_DB = 17;
        public const int DUPLICATEKEY_SAVE_CONFIGURAZIONEMODULI_DB = 18;

        public const int DESKEY_MASTER_NOTFOUND = 19;

        // Errore di caricamento moduli decrypt
        public const int ERROR_LOAD_MODULI = 8;
        public const int ERROR_FORMAT_KEY = 9;
        public const int ERROR_EXTRACT_REQUEST = 12;
        public const int DESKEY_SLAVE_NOTFOUND = 20;
    }
}
