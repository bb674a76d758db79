/*
 * Encrypts and decrypts license text with 128-bit Rijndael in CBC mode with zero padding, using
 * either a caller-supplied key and IV or the static defaults held in _key and _iv. Encrypt and
 * Decrypt do the cipher work. The Base64 overloads, the file helpers and the handshake extractors
 * all funnel through them. The file helpers log and swallow every exception, while the Base64 and
 * handshake methods let exceptions reach the caller. Separate helpers build random strings, keys
 * and IVs without touching the defaults.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace EurekaLicenseLibrary
{
    #region CryptoUtility
	///<Summary>Class encargada del cifrado simétrico del fichero de licencia (RijndaelManaged)</Summary>
	public class CryptoUtility
    {
        /// <summary>
        /// Each 16-character ASCII string becomes 16 bytes, matching the 128-bit key and block
        /// sizes that Encrypt and Decrypt configure.
        /// </summary>
        private static byte[] _key = Encoding.UTF8.GetBytes("CHANGE_ME_KEY_16");
        private static byte[] _iv  = Encoding.UTF8.GetBytes("CHANGE_ME_IV_016");

        /// <summary>
        /// KEY and IV return the field arrays themselves, so writing into the returned array
        /// changes the default used by every later no-argument overload.
        /// </summary>
        public static byte[] KEY
        {
            get { return CryptoUtility._key; }
        }

        public static byte[] IV
        {
            get { return CryptoUtility._iv; }
        }

        /// <summary>
        /// The plaintext passes through a StreamWriter, which writes UTF-8 by default, into a
        /// CryptoStream over memory. Zero padding fills the last block, so 20 bytes of text yield
        /// 32 bytes of ciphertext, while exactly 16 bytes stay 16.
        /// </summary>
        public static byte[] Encrypt(string plaintext, byte[] key, byte[] iv)
        {
            //CIPHER
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm algorithm = new RijndaelManaged();
            algorithm.KeySize = 128;
            algorithm.BlockSize = 128;
            algorithm.Mode    = CipherMode.CBC;
            algorithm.Padding = PaddingMode.Zeros;
            algorithm.Key = key;
            algorithm.IV  = iv;
            CryptoStream cs = new CryptoStream(ms, algorithm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            StreamWriter sw = new StreamWriter(cs);
            sw.Write(plaintext);
            // The writer must be flushed before FlushFinalBlock, or its buffered characters would
            // never reach the cipher and the output would be truncated.
            sw.Flush();
            cs.FlushFinalBlock();
            byte[] output = ms.ToArray();
            //close all
            sw.Close(); cs.Close(); ms.Close();
            return output;
        }

        public static byte[] Encrypt(string plaintext)
        {
            return Encrypt(plaintext, _key, _iv);
        }

        public static string EncryptB64(string plaintext, byte[] key, byte[] iv)
        {
            string ciphertext = string.Empty;
            byte[] encrypted = Encrypt(plaintext, key, iv);
            //B64
            ciphertext = System.Convert.ToBase64String(encrypted);
            return ciphertext;
        }

        public static string EncryptB64(string plaintext)
        {
            return EncryptB64(plaintext, _key, _iv);
        }

        /// <summary>
        /// Reverses Encrypt by reading the whole decrypted stream as text. A wrong key or IV
        /// garbles the text rather than raising a padding error, because zero padding carries no
        /// check.
        /// </summary>
        public static string Decrypt(byte[] ciphertext, byte[] key, byte[] iv)
        {
            //DECIPHER
            MemoryStream ms = new MemoryStream(ciphertext);
            SymmetricAlgorithm algorithm = new RijndaelManaged();
            algorithm.KeySize   = 128;
            algorithm.BlockSize = 128;
            algorithm.Mode      = CipherMode.CBC;
            algorithm.Padding   = PaddingMode.Zeros;
            algorithm.Key = key;
            algorithm.IV  = iv;
            CryptoStream cs  = new CryptoStream(ms, algorithm.CreateDecryptor(key, iv), CryptoStreamMode.Read);
            StreamReader sr  = new StreamReader(cs);
            string plaintext = sr.ReadToEnd();
            //close all
            sr.Close(); cs.Close(); ms.Close();
            // Trim('\0') strips the zero-padding bytes from both ends. For example, "abc" followed
            // by thirteen NULs comes back as "abc".
            return plaintext.Trim('\0');
        }

        public static string Decrypt(byte[] ciphertext)
        {
            return Decrypt(ciphertext, _key, _iv);
        }

        /// <summary>
        /// FromBase64String throws FormatException on malformed input, and nothing here catches it.
        /// </summary>
        public static string DecryptB64(string ciphertext, byte[] key, byte[] iv)
        {
            byte[] bytes = System.Convert.FromBase64String(ciphertext);
            return Decrypt(bytes, key, iv);
        }

        public static string DecryptB64(string ciphertext)
        {
            return DecryptB64(ciphertext, _key, _iv);
        }

        /// <summary>
        /// Always uses the default KEY and IV. It writes the Base64 form as UTF-8 text, and on
        /// failure only logs, so the caller cannot tell whether the file was written.
        /// </summary>
        public static void EncryptWrite(string file, string plaintext)
        {
            try {
                byte[] binary = Encrypt(plaintext, KEY, IV);
                string base64 = Convert.ToBase64String(binary);
                File.WriteAllText(file, base64, Encoding.UTF8);
            } catch(Exception ex) {
                Logger.Trace("Error Encrypt: ", ex);
            }
        }

        /// <summary>
        /// Returns an empty string when the file is missing, the Base64 is malformed or decryption
        /// fails, just as it would for an empty plaintext.
        /// </summary>
        public static string DecryptRead(string file)
        {
            string plain = string.Empty;
            try
            {
                string base64 = File.ReadAllText(file, Encoding.UTF8);
                byte[] binary = Convert.FromBase64String(base64);
                plain = Decrypt(binary, KEY, IV);
            }
            catch(Exception ex) {
                Logger.Trace("Error Decrypt: ", ex);
            }
            return plain;
        }

        ///<Summary>extrae la fecha del handshake</Summary>
        public static string ExtractHandshakeDatetime(string handshakeString)
        {
            // Decrypts with the default key and returns the first newline-separated line. Split
            // always yields at least one element, so text with no newline comes back whole.
            if(!string.IsNullOrEmpty(handshakeString)) {
                //desencriptar string
                string msg = DecryptB64(handshakeString);
                //dividir en lineas
                string[] strList = msg.Split('\n');
                if(strList.Length > 0) {//manejo de mensajes erroneos
                    return strList[0];
                } 
            }
            return string.Empty;
        }

        ///<Summary>extrae el codigo del handshake</Summary>
        public static string ExtractHandshakeCode(string handshakeString)
        {
            // For a decrypted "A\nB\nC" this returns "B". With no newline there is no second
            // element, so it returns an empty string.
            if(!string.IsNullOrEmpty(handshakeString)) {
                //desencriptar string
                string msg = DecryptB64(handshakeString);
                //dividir en lineas
                string[] strList = msg.Split('\n');
                if(strList.Length > 1) {//manejo de mensajes erroneos
                    return strList[1];
                } 
            }
            return string.Empty;
        }

        ///<Summary>genera una string de length numero de caracteres</Summary>
        public static string RandomString(int length)
        {
            char[] chars  = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqstuvwxyz0123456789%+-_abcdefghijklmnopqrstuvwxyz%0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ+-_ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789abcdefghijklmnopqstuvwxyz%+-_abcdefghijklmnopqrstuvwxyz0123456789%ABCDEFGHIJKLMNOPQRSTUVWXYZ+-_".ToCharArray();
            string str   = string.Empty;
            Random rand  = new Random();
            // Characters are drawn independently and may repeat. A zero or negative length skips
            // the loop and returns an empty string.
            for(int i=0; i<length; i++) str += chars[rand.Next(0, chars.Length-1)];
            return str;
        }

        /// <summary>
        /// A fresh RijndaelManaged instance with a 128-bit block produces a random 16-byte IV.
        /// </summary>
        public static byte[] GenerateIV()
        {
            RijndaelManaged sra = new RijndaelManaged();
            sra.BlockSize = 128;
            sra.GenerateIV();
            return sra.IV;
        }

        public static string GenerateStringIV()
        {
            return Encoding.UTF8.GetString(GenerateIV());
        }

        /// <summary>
        /// Only the block size is set here, so the key length follows the RijndaelManaged default
        /// key size rather than the 128 bits that Encrypt configures.
        /// </summary>
        public static byte[] GenerateKey()
        {
            RijndaelManaged sra = new RijndaelManaged();
            sra.BlockSize = 128;
            sra.GenerateKey();
            return sra.Key;
        }

        public static string GenerateStringKey()
        {
            return Encoding.UTF8.GetString(GenerateKey());
        }
    }
    #endregion CryptoUtility
}
