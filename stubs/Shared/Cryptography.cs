// Stand-in for the application server's Shared.Cryptography library: symmetric encryption of
// strings and files with the framework's AES. Zero padding is used, so decrypted text may carry
// NUL characters, which the callers strip.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Shared
{
    public static class Cryptography
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("Wrench.Scheduler.Shared.Crypto.K");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Wrench.Scheduler");

        private static Aes Create()
        {
            Aes oAes = Aes.Create();
            oAes.Key = Key;
            oAes.IV = IV;
            oAes.Padding = PaddingMode.Zeros;
            return oAes;
        }

        public static int Encrypt_String(string sPlain, ref string sEncrypted, ref string sErr)
        {
            try
            {
                using (Aes oAes = Create())
                {
                    byte[] abPlain = Encoding.UTF8.GetBytes(sPlain);
                    sEncrypted = Convert.ToBase64String(oAes.CreateEncryptor().TransformFinalBlock(abPlain, 0, abPlain.Length));
                }
                return 1;
            }
            catch (Exception ex) { sErr = ex.Message; return -1; }
        }

        public static int Decrypt_String(string sEncrypted, ref string sPlain, ref string sErr)
        {
            try
            {
                using (Aes oAes = Create())
                {
                    byte[] abEnc = Convert.FromBase64String(sEncrypted);
                    sPlain = Encoding.UTF8.GetString(oAes.CreateDecryptor().TransformFinalBlock(abEnc, 0, abEnc.Length));
                }
                return 1;
            }
            catch (Exception ex) { sErr = ex.Message; return -1; }
        }

        public static int Encrypt_File(string sSource, string sTarget, ref string sErr)
        {
            try
            {
                using (Aes oAes = Create())
                using (FileStream oOut = File.Create(sTarget))
                using (CryptoStream oCrypt = new CryptoStream(oOut, oAes.CreateEncryptor(), CryptoStreamMode.Write))
                using (FileStream oIn = File.OpenRead(sSource))
                    oIn.CopyTo(oCrypt);
                return 1;
            }
            catch (Exception ex) { sErr = ex.Message; return -1; }
        }
    }
}
