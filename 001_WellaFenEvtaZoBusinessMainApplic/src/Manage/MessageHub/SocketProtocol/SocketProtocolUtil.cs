/*
 * Encodes and decodes the parts of the socket protocol: 4-byte big-endian integers,
 * length-prefixed strings, and Rijndael payloads in CBC mode with PKCS7 padding. The key is the
 * UTF-8 bytes of the passphrase, so it must be 16, 24 or 32 bytes long.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using WellaFen.EvtaZo.Business.MainApplication.Common;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.MessageHub.SocketProtocol
{
    static class SocketProtocolUtil
    {
        /// <summary>
        /// 从字节数组中取Int32
        /// </summary>
        /// <param name="rawBytes"></param>
        /// <returns></returns>
        public static int GetIntFromByteArray(byte[] rawBytes,int startIndex)
        {
            if(rawBytes==null || rawBytes.Length<startIndex+4)throw new ArgumentNullException();
            // Big-endian read, e.g. 00 00 01 2C gives 300. A first byte of 0x80 or more wraps to a
            // negative int, matching two's complement. A null or too short array throws
            // ArgumentNullException.
            return rawBytes[startIndex] * 256 * 256 * 256 + rawBytes[startIndex + 1] * 256 * 256 + rawBytes[startIndex + 2] * 256 + rawBytes[startIndex + 3];
        }
        /// <summary>
        /// 将Int32编码到字节数组中
        /// </summary>
        /// <param name="targetBytes">目标字节数组</param>
        /// <param name="value">Int32</param>
        /// <param name="startIndex">起始索引</param>
        /// <returns></returns>
        public static int SetIntToByteArray(byte[] targetBytes, int value, int startIndex)
        {
            if (targetBytes == null || targetBytes.Length<startIndex+4)throw new ArgumentNullException();
            // Writes the big-endian form back, e.g. 300 gives 00 00 01 2C; each cast keeps the low
            // 8 bits. The return value 4 lets callers advance their offset.
            targetBytes[startIndex] = (byte)(value/(256*256*256));
            targetBytes[startIndex+1] = (byte)(value / (256 * 256) % (256 * 256 * 256));
            targetBytes[startIndex + 2] = (byte)(value / 256 % (256 * 256));
            targetBytes[startIndex + 3] = (byte)(value% 256);
            return 4;
        }
        /// <summary>
        /// 从字节数组中取字符串
        /// </summary>
        /// <param name="rawBytes"></param>
        /// <returns></returns>
        public static string GetStringFromByteArray(byte[] rawBytes, int startIndex,bool needDecrypt=false)
        {
            if (rawBytes == null || rawBytes.Length < startIndex) throw new ArgumentNullException();
             // Takes every byte from startIndex to the end, not a length-prefixed slice, so the
             // caller must pass a buffer holding only this string. With needDecrypt, the bytes are
             // decrypted with the fixed key literal and the IV from GlobalCache before UTF-8
             // decoding.
             int retBufSize = rawBytes.Length - startIndex;
            byte[] retbuf= new byte[retBufSize];
            for (int i = 0; i < retBufSize; i++)
            {
                retbuf[i] = rawBytes[startIndex + i];
            }
            if (needDecrypt)
            {
                retbuf = DecryptBytesFromTianShuProtocal(retbuf,"APP_KEY_16_BYTES",GlobalCache.TianShuAESInitRgbIV);
            }
            return Encoding.UTF8.GetString(retbuf);
        }
        /// <summary>
        /// 将不加密的字符串编码到字节数组中
        /// </summary>
        /// <param name="targetBytes"></param>
        /// <param name="contentBytes"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public static int SetStringToByteArray(byte[] targetBytes, byte[] contentBytes, int startIndex)
        {
            if (targetBytes == null || targetBytes.Length < startIndex + 4+contentBytes.Length) throw new ArgumentNullException();
            // The layout is a 4-byte length followed by the raw bytes, e.g. "abc" becomes 00 00 00
            // 03 61 62 63 and 7 is returned.
            SetIntToByteArray(targetBytes, contentBytes.Length, startIndex);
            contentBytes.CopyTo(targetBytes, 4 + startIndex);
            return 4 + contentBytes.Length;
        }
        /// <summary>
        /// 将待加密字节数组转化为要发送的字节数组
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        public static byte[] EncryptBytesToTianShuProtocal(byte[] bytes,string passPhrase, byte[] rgbIV)
        {
            RijndaelManaged rm = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = Encoding.UTF8.GetBytes(passPhrase), IV = rgbIV };


            ICryptoTransform ct = rm.CreateEncryptor();
            // TransformFinalBlock pads to whole 16-byte blocks, e.g. 20 input bytes give 32.
            // Decryption must use the same key and IV, and a wrong one usually fails the padding
            // check with CryptographicException.
            return ct.TransformFinalBlock(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// 将待解密字节数组转化为可读字节数组
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="passPhrase"></param>
        /// <returns></returns>
        public static byte[] DecryptBytesFromTianShuProtocal(byte[] bytes, string passPhrase, byte[] rgbIV)
        {
            RijndaelManaged rm = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = Encoding.UTF8.GetBytes(passPhrase), IV = rgbIV };
            ICryptoTransform ct = rm.CreateDecryptor();
            return ct.TransformFinalBlock(bytes, 0, bytes.Length);
        }
    }
}
