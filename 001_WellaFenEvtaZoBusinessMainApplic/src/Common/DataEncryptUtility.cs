/*
 * Provides MD5 hex hashing and a reversible string cipher used to store proxy settings.
 * EncryptBytes runs Rijndael in CBC mode with a key made from the passphrase and appends the
 * plaintext length. DecryptBytes splits that length off and reads exactly that many bytes back.
 * The string wrappers turn the result into uppercase hex and back. Encrypt/DecryptConfiguration
 * chain the keys so that each proxy field is keyed by the plaintext of the field before it, so the
 * two methods must be kept in step.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using WellaFen.EvtaZo.Business.MainApplication.Common.Entity;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    class DataEncryptUtility
    {
        private const string ProxyEncryptKey = @"PROXY_ENCRYPT_KEY_PLACEHOLDER";
        /// <summary>
        /// Returns the 32-character lowercase hex digest of str as encoded by Encoding.Default, so
        /// the same text can hash differently on machines with different default code pages.
        /// </summary>
        public static string GetStringMD5(string str)
        {
            var md5 = MD5.Create();
            byte[] md5Bytes = md5.ComputeHash(Encoding.Default.GetBytes(str));
            var sb = new StringBuilder();
            for (int i = 0; i < md5Bytes.Length; i++)
            {
                sb.Append(md5Bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }
        /// <summary>
        /// 将字符串加密成字符串
        /// </summary>
        /// <param name="needEncryptString"></param>
        /// <returns></returns>
        public static string EncryptStringToString(string needEncryptString, string passPhrase)
        {           
            if (string.IsNullOrEmpty(needEncryptString))
            {
                return string.Empty;
            }
            // BitConverter gives "AB-CD-..." and removing the dashes leaves two uppercase hex
            // characters per byte, which is the form DecryptStringToString parses back. A 300-byte
            // input yields 304 padded cipher bytes plus 4 length bytes, which is 608 bytes or 616
            // hex characters.
            return BitConverter.ToString(EncryptBytes(Encoding.UTF8.GetBytes(needEncryptString), passPhrase)).Replace("-", "");
        }
        public static byte[] EncryptBytes(byte[] bytes, string passPhrase)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;
            byte[] iv_byte = new byte[16];
            byte[] key_pass = new byte[32];
            byte[] key_pass_source = Encoding.UTF8.GetBytes(passPhrase);
            // Copies at most 32 passphrase bytes into the key and leaves the rest zero, so a
            // longer passphrase is cut off and a shorter one is padded. DecryptBytes repeats this
            // loop, and both must derive the same key.
            for (int i = 0; (i < key_pass_source.Length || i < 32); i++)
            {
                if (i >= 32)
                {
                    break;
                }
                if (i < key_pass_source.Length)
                {
                    key_pass[i] = key_pass_source[i];
                }
                else
                {
                    key_pass[i] = 0;
                }
            }

            // iv_byte is created here and in DecryptBytes in the same way; both must stay
            // identical or stored data can no longer be decrypted.
            ICryptoTransform encryptor = rijndael.CreateEncryptor(key_pass, iv_byte);
            MemoryStream mStreamEncode = new MemoryStream();
            CryptoStream csEncode = new CryptoStream(mStreamEncode, encryptor, CryptoStreamMode.Write);

            csEncode.Write(bytes, 0, bytes.Length);
            // FlushFinalBlock writes the padded last block; reading mStreamEncode before it would
            // miss that block.
            csEncode.FlushFinalBlock();


            byte[] encode_byte = mStreamEncode.ToArray();
            mStreamEncode.Close();
            csEncode.Close();
            byte[] cache_byte = new byte[encode_byte.Length + 4];
            for (int i = 0; i < encode_byte.Length; i++)
            {
                cache_byte[i] = encode_byte[i];
            }
            // Four-byte big-endian trailer holding the plaintext length, e.g. 300 bytes gives 00
            // 00 01 2C; each byte cast keeps only the low 8 bits of its quotient.
            byte[] tailer_byte = new byte[4];
            tailer_byte[0] = (byte)(bytes.Length / (256 * 256 * 256));
            tailer_byte[1] = (byte)(bytes.Length / (256 * 256));
            tailer_byte[2] = (byte)(bytes.Length / (256));
            tailer_byte[3] = (byte)(bytes.Length % (256));

            for (int i = 0; i < 4; i++)
            {
                cache_byte[i + encode_byte.Length] = tailer_byte[i];
            }
            return cache_byte;
        }

        public static string DecryptStringToString(string encryptedString, string passPhrase)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return string.Empty;
            }

            // Each pair of hex characters becomes one byte, and an odd trailing character is
            // ignored. This parsing sits outside the try, so a non-hex character raises
            // FormatException to the caller, while a failure inside DecryptBytes returns an empty
            // string.
            int len = encryptedString.Length / 2;
            byte[] bytes = new byte[len];
            using (var sr = new StringReader(encryptedString))
            {
                for (int index = 0; index <len; index++)
                {
                    bytes[index] = Convert.ToByte(new string(new[] { (char)sr.Read(), (char)sr.Read() }), 16);
                }
            }
            try
            {
                return Encoding.UTF8.GetString(DecryptBytes(bytes, passPhrase));
            }
            catch
            {
                return "";
            }
        }
        public static byte[] DecryptBytes(byte[] bytes, string passPhrase)
        {
            byte[] len_byte = new byte[4];
            // Everything except the last four bytes is cipher text; the last four are the trailer
            // written by EncryptBytes. Input shorter than four bytes makes this array size
            // negative and throws.
            byte[] new_bytes = new byte[bytes.Length - 4];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i < bytes.Length - 4)
                {
                    new_bytes[i] = bytes[i];
                }
                else
                {
                    len_byte[i - bytes.Length + 4] = bytes[i];
                }
            }
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;
            byte[] iv_byte = new byte[16];
            byte[] key_pass = new byte[32];
            byte[] key_pass_source = Encoding.UTF8.GetBytes(passPhrase);
            for (int i = 0; (i < key_pass_source.Length || i < 32); i++)
            {
                if (i >= 32)
                {
                    break;
                }
                if (i < key_pass_source.Length)
                {
                    key_pass[i] = key_pass_source[i];
                }
                else
                {
                    key_pass[i] = 0;
                }
            }
            ICryptoTransform decryptor = rijndael.CreateDecryptor(key_pass, iv_byte);
            MemoryStream mStreamDecode = new MemoryStream(new_bytes);
            CryptoStream csDecode = new CryptoStream(mStreamDecode, decryptor, CryptoStreamMode.Read);

            int len = 0;
            for (int i = 0; i < 4; i++)
            {
                // Rebuilds the big-endian length, e.g. 00 00 01 2C gives 300, so padding bytes are
                // not returned with the content.
                len = len * 256 + len_byte[i];
            }
            int bufferlen = len;
            byte[] content_byte = new byte[bufferlen];
            csDecode.Read(content_byte, 0, bufferlen);
            mStreamDecode.Close();
            csDecode.Close();

            return content_byte;
        }

        public static void EncryptConfiguration(ProxyConfiguration configuration)
        {
            // All three values are computed from the unchanged plaintext before any field is
            // overwritten, because the user name is keyed by the plain address and the password by
            // the plain user name.
            var encryptedHttpAddress = EncryptStringToString(configuration.HttpAddress, ProxyEncryptKey);
            var encryptedHttpUserName = EncryptStringToString(configuration.HttpUserName, configuration.HttpAddress);
            var encryptedHttpPassword = EncryptStringToString(configuration.HttpPassword, configuration.HttpUserName);

            configuration.HttpAddress = encryptedHttpAddress;
            configuration.HttpUserName = encryptedHttpUserName;
            configuration.HttpPassword = encryptedHttpPassword;

            // The SOCKS fields use the same chain, independent of the HTTP fields.
            var encryptedSocksAddress = EncryptStringToString(configuration.SocksAddress, ProxyEncryptKey);
            var encryptedSocksUserName = EncryptStringToString(configuration.SocksUserName, configuration.SocksAddress);
            var encryptedSocksPassword = EncryptStringToString(configuration.SocksPassword, configuration.SocksUserName);

            configuration.SocksAddress = encryptedSocksAddress;
            configuration.SocksUserName = encryptedSocksUserName;
            configuration.SocksPassword = encryptedSocksPassword;
        }

        public static void DecryptConfiguration(ProxyConfiguration configuration)
        {
            // Decryption follows the same chain order: the address with the fixed key first, then
            // each later field with the value just decrypted. If the address does not decrypt
            // correctly, the other two fields are decrypted with the wrong key.
            var decryptedHttpAddress = DecryptStringToString(configuration.HttpAddress, ProxyEncryptKey);
            var decryptedHttpUserName = DecryptStringToString(configuration.HttpUserName, decryptedHttpAddress);
            var decryptedHttpPassword = DecryptStringToString(configuration.HttpPassword, decryptedHttpUserName);

            configuration.HttpAddress = decryptedHttpAddress;
            configuration.HttpUserName = decryptedHttpUserName;
            configuration.HttpPassword = decryptedHttpPassword;

            var decryptedSocksAddress = DecryptStringToString(configuration.SocksAddress, ProxyEncryptKey);
            var decryptedSocksUserName = DecryptStringToString(configuration.SocksUserName, decryptedSocksAddress);
            var decryptedSocksPassword = DecryptStringToString(configuration.SocksPassword, decryptedSocksUserName);

            configuration.SocksAddress = decryptedSocksAddress;
            configuration.SocksUserName = decryptedSocksUserName;
            configuration.SocksPassword = decryptedSocksPassword;
        }
    }
}
