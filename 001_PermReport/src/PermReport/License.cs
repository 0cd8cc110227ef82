/*
 * Keeps license entries as a multi-string value named Keys under the per-user application registry
 * key. importLicense appends a "key,url" entry unless that exact entry already exists. showLicense
 * returns the stored entries, and clearLicense returns them and then deletes the value.
 * checkEdition encrypts a normalized site URL into a token and reports Product only when that
 * token equals the text before the first comma of a stored entry. Each public method reads the
 * registry value fresh, so no state is kept in memory between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PermReport
{
    public static class License
    {

        public enum Edition : int
        {
            Trial=0,
            Product=1
        }

        public static Edition checkEdition(string Url)
        {
            Edition edition = Edition.Trial;

            RegistryKey HKCU = Application.UserAppDataRegistry;

            string[] oldkeys = (string[])HKCU.GetValue("Keys");
            List<string> keylist;
            if ((oldkeys != null) && (oldkeys.Length > 0))
                keylist = oldkeys.ToList();
            else
                keylist = new List<string>();

            List<string> keylist2 = new List<string>();
            foreach (string key in keylist)
            {
                // An entry with no comma yields the whole entry as keys[0].
                var keys=key.Split(",".ToCharArray());
                keylist2.Add(keys[0]);
            }

            string hashstr = crypt(Url.TrimEnd(new char[] { '/' }).ToLower() + "/", "鏤塵壬\u0080亠ﾑ・§ｼ 弌亳仆亞ﾑ・");
            // The comparison is exact and case-sensitive, and the URL part of a stored entry is
            // ignored here.
            if (keylist2.Contains(hashstr))
                edition = Edition.Product;


            return edition;
        }

        public static bool importLicense(string LicenseKey, string Url)
        {

            RegistryKey HKCU = Application.UserAppDataRegistry;

            string[] oldkeys = (string[])HKCU.GetValue("Keys");
            List<string> keylist;
            if ((oldkeys != null) && (oldkeys.Length > 0) )
                keylist = oldkeys.ToList();
            else 
                keylist = new List<string>();

            // Only the URL is lowercased, so the same key with different URL casing counts as a
            // duplicate.
            if (keylist.Contains(LicenseKey + "," + Url.ToLower()))
                return false;

            keylist.Add( LicenseKey + "," + Url.ToLower());
            // Rewrites the whole list each time, not only the new entry.
            HKCU.SetValue("Keys", keylist.ToArray(), RegistryValueKind.MultiString);
            return true;
        }

        public static List<string> showLicense()
        {


            RegistryKey HKCU = Application.UserAppDataRegistry;
            string[] oldkeys = (string[])HKCU.GetValue("Keys");
            List<string> keylist;
            if ((oldkeys != null) && (oldkeys.Length > 0))
                keylist = oldkeys.ToList();
            else
                keylist = new List<string>();

            return keylist;
        }

        public static List<string> clearLicense()
        {

            RegistryKey HKCU = Application.UserAppDataRegistry;

            string[] oldkeys = (string[])HKCU.GetValue("Keys");
            List<string> keylist;
            if ((oldkeys != null) && (oldkeys.Length > 0)) { 
                keylist = oldkeys.ToList();
                // The returned list holds the entries as they were before deletion.
                HKCU.DeleteValue("Keys");
            }
            else
                keylist = new List<string>();

            return keylist;


        }




        /// <summary>
        /// Produces 40 uppercase hex characters from the SHA-1 of the UTF-8 bytes.
        /// </summary>
        private static string Hash(string password)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(password));
            var hashSB = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
                hashSB.AppendFormat("{0:X2}", hash[i]);
            return hashSB.ToString();
        }

        /// <summary>
        /// The key and IV come from PBKDF2 over the password and a fixed salt. With the default
        /// 256-bit key and 128-bit block, that is 32 and 16 bytes. Because of this, equal inputs
        /// always give the same Base64 output.
        /// </summary>
        private static string crypt(string sourceString, string password)
        {
            var rijndaelManaged = new RijndaelManaged();
            byte[] xForSalt = Encoding.UTF8.GetBytes("鏤仁恬ｽ旅ﾏ＠ｯﾏρ・ｳ?ﾏ・ｳ ﾏ・ｽ ﾏ・ｵ亮竜?凌");
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, xForSalt);
            pdb.IterationCount = 1000;
            rijndaelManaged.Key = pdb.GetBytes(rijndaelManaged.KeySize / 8);
            rijndaelManaged.IV = pdb.GetBytes(rijndaelManaged.BlockSize / 8);
            var sourceBytes = Encoding.UTF8.GetBytes(sourceString);
            byte[] encrypt;
            using (var encryptor = rijndaelManaged.CreateEncryptor())
            {
                encrypt = encryptor.TransformFinalBlock(sourceBytes, 0, sourceBytes.Length);
            }
            return Convert.ToBase64String(encrypt);
        }



    }
}
