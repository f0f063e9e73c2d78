/*
 * Decides whether the application may run by matching license keys against two embedded tables of
 * MD5 digests, one for full keys and one for trial keys. GetKeyType classifies a single key by
 * this lookup, and the key filters keep distinct keys of a given type.
 * LicensingApplicationUnlocked passes if there are enough distinct full keys for every server the
 * solution is deployed to, or if trial days remain. Trial time is counted in whole days from the
 * installation time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.SharePoint;

using Microsoft.SharePoint.Administration;

namespace JalroVan
{
    class Licensing
    {
        public static LicenseType GetKeyType(string key)
        {
            // Full is checked first, so a key whose digest appears in both tables counts as Full.
            if (CheckLicenseKey(key, mBinFull))
                return LicenseType.Full;
            else
                if (CheckLicenseKey(key, mBinTrial))
                    return LicenseType.Trial;
            return LicenseType.None;
        }

        /// <summary>
        /// Hashes the ASCII bytes of the key, so non-ASCII characters are hashed as '?', and
        /// compares the 16-byte digest with each consecutive 16-byte block of the table. A trailing
        /// block shorter than 16 bytes is never compared, and a null key throws from GetBytes.
        /// </summary>
        public static bool CheckLicenseKey(string key, byte[] fileBin)
        {
            MD5 md = new MD5CryptoServiceProvider();
            var ms = new MemoryStream(fileBin);

            byte[] keyHash = md.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] bytes = new byte[keyHash.Length];
            while (ms.Read(bytes, 0, 16) == 16)
                if (keyHash.SequenceEqual(bytes))
                    return true;

            return false;
        }

        private static bool CheckBin(Assembly asm, string resourceName)
        {
            string resourceNameSignature = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            Stream resourceFileBin = asm.GetManifestResourceStream(resourceName);
            StreamReader rsrcReader = new StreamReader(asm.GetManifestResourceStream(resourceNameSignature));
            string hash = rsrcReader.ReadLine();

            byte[] hashComputedBytes;
            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                hashComputedBytes = md5.ComputeHash(resourceFileBin);
            }

            string hashComputed = "";
            for (int i = 0; i < hashComputedBytes.Length; ++i)
            {
                if (i != 0) hashComputed += ", ";
                hashComputed += String.Format("0x{0:x2}", hashComputedBytes[i]);
            }

             if (!hash.Equals(hashComputed, StringComparison.InvariantCultureIgnoreCase))
                 return false;

             return true;
        }

        public static int RequiredLicensesCount(SPFarm spFarm)
        {
            // One full license is required for each server that the solution with the configured
            // id is deployed to.
            return spFarm.Solutions[Consts.mApplicationSolutionId].DeployedServers.Count;
        }

        public static string[] GetRightLicenseKeys(string[] keys)
        {
            // Keeps keys classed as Full or Trial and removes duplicates, so a key entered twice
            // counts once.
            return
            (
                from it in keys
                let keyType = GetKeyType(it)
                where keyType == LicenseType.Full || keyType == LicenseType.Trial
                select it
            ).Distinct().ToArray();
        }

        public static string[] GetFullLicenseKeys(string[] keys)
        {
            return
            (
                from it in keys
                let keyType = GetKeyType(it)
                where keyType == LicenseType.Full
                select it
            ).Distinct().ToArray();
        }

        public static string[] GetTrialLicenseKeys(string[] keys)
        {
            return
            (
                from it in keys
                let keyType = GetKeyType(it)
                where keyType == LicenseType.Trial
                select it
            ).Distinct().ToArray();
        }

        public static bool IsLicensesInstalled(SPFarm spFarm, string[] keys)
        {
            // Counts distinct full keys against servers: with 3 servers and keys A, A, B, all
            // full, only 2 count and the check fails.
            return GetFullLicenseKeys(keys).Length >= RequiredLicensesCount(spFarm);
        }

        public static bool IsTrialPeriodAvailable(DateTime? installedTime, string[] keys)
        {
            return TrialPeriodRemain(installedTime, keys) > 0;
        }

        public static int TrialPeriodRemain(DateTime? installedTimeParam, string[] keys)
        {
            // A missing installation time is treated as now, so no days have passed and the whole
            // trial allowance remains.
            DateTime installedTime = installedTimeParam ?? DateTime.Now;

            var trialKeys = GetTrialLicenseKeys(keys);

            // With no trial keys the base 30 days apply; trial keys replace that base instead of
            // adding to it, so one key gives 30 days and two give 60.
            int trialDays = (trialKeys.Length == 0 ? 30 : trialKeys.Length * 30);

            // Elapsed days are truncated toward zero: two trial keys and an install 45.7 days ago
            // give 60 - 45 = 15. Results below zero become 0.
            int result = trialDays - (int)(DateTime.Now - installedTime).TotalDays;
            
            return result < 0 ? 0 : result;
        }

        public static bool LicensingApplicationUnlocked(SPFarm spFarm, DateTime? installedTime, string[] keys)
        {
            // Both checks are computed before combining them, and either one on its own unlocks
            // the application.
            bool isLicensesInstalled = IsLicensesInstalled(spFarm, keys);
            bool isTrialPeriodAvailable = IsTrialPeriodAvailable(installedTime, keys);

            if (!isLicensesInstalled && !isTrialPeriodAvailable)
                return false;

            return true;
        }

        private static readonly byte[] mBinFull = global::JalroVan.Properties.Resources.ShortUrlServer_bin;
        private static readonly byte[] mSignFull = global::JalroVan.Properties.Resources.ShortUrlServer_sign;
        private static readonly byte[] mBinTrial = global::JalroVan.Properties.Resources.ShortUrlTrial_bin;
        private static readonly byte[] mSignTrial = global::JalroVan.Properties.Resources.ShortUrlTrial_sign;
    }
}
