/*
 * Encrypts and decrypts whole files with DES, using the ASCII bytes of one key string as both key
 * and IV, so a file encrypted with a given string decrypts only with that same string. GenerateKey
 * asks DES for a fresh random key and returns its bytes read as ASCII text, and SecretKey holds a
 * built-in key string.
 */
using System;
using System.IO;
using System.Net.Cache;
using System.Text;
using System.Security.Cryptography;
using APICommon.Common;
using log4net;


namespace Core
{
    class EncryptionHelper
    {
        internal const string SecretKey = "CHANGEME";

        /// <summary>
        /// Binds RtlZeroMemory from kernel32, which writes Length zero bytes starting at
        /// Destination.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "RtlZeroMemory")]
        public static extern bool ZeroMemory(IntPtr Destination, Int32 Length);

        internal static string GenerateKey()
        {
            // http://msdn.microsoft.com/en-us/library/system.security.cryptography.descryptoserviceprovider.aspx
            DES desCrypto = DES.Create();
            return(Encoding.ASCII.GetString(desCrypto.Key));
        }

        internal static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            FileStream fsInput = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            FileStream fsEncrypted = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write);
            DESCryptoServiceProvider desCrypto = new DESCryptoServiceProvider();
            // DES keys and IVs are 8 bytes, so sKey must encode to exactly 8 ASCII bytes or these
            // assignments throw.
            desCrypto.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            desCrypto.IV = ASCIIEncoding.ASCII.GetBytes(sKey);

            ICryptoTransform desEncrypt = desCrypto.CreateEncryptor();
            CryptoStream cryptostream = new CryptoStream(fsEncrypted, desEncrypt, CryptoStreamMode.Write);

            byte[] bytearrayinput = new byte[fsInput.Length];
            fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
            // Closing the CryptoStream before the file streams flushes the final padded block into
            // the output.
            cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);

            cryptostream.Close();
            fsInput.Close();
            fsEncrypted.Close();

            cryptostream.Dispose();
            desCrypto.Dispose();
            fsEncrypted.Dispose();
            fsInput.Dispose();
        }

        internal static void DecryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            DESCryptoServiceProvider desCrypto = new DESCryptoServiceProvider();
            desCrypto.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            desCrypto.IV = ASCIIEncoding.ASCII.GetBytes(sKey);

            FileStream fsInput = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);

            ICryptoTransform desDecrypt = desCrypto.CreateDecryptor();
            CryptoStream cryptostream = new CryptoStream(fsInput, desDecrypt, CryptoStreamMode.Read);

            FileStream sw = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write);
            // Decrypts while copying; a wrong key or altered input usually fails when the final
            // padding is checked.
            cryptostream.CopyTo(sw);
            sw.Flush();
            sw.Close();
            sw.Dispose();

            desDecrypt.Dispose();
            fsInput.Dispose();
        }

    }
}
