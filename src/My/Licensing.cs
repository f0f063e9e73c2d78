using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Administration;
using JalroVan.Properties;
using System.IO;

namespace My
{
    /// <summary>
    ///     The product supports two types of licenses: Trial and Full.
    ///     It is required to install as many Full Licenses as farm has frontend web servers.
    ///     Each Trial License provides 30 days trial period.
    /// </summary>
    class Licensing
    {
        private static readonly byte[] mBinFull = Resources.ShortUrlServer_bin;
        private static readonly byte[] mSignFull = Resources.ShortUrlServer_sign;

        private static readonly byte[] mBinTrial = Resources.ShortUrlTrial_bin;
        private static readonly byte[] mSignTrial = Resources.ShortUrlTrial_sign;

        public const int mTrialPeriodDays = 30;

        /// <summary>
        /// Returns LicenseType by key
        /// </summary>
        /// <param name="key">license key</param>
        /// <returns>License type</returns>
        public static LicenseType GetKeyType(string key)
        {
            // Full is tried first, so a key present in both tables counts as Full.
            if (CheckLicenseKey(key, mBinFull))
            {
                return LicenseType.Full;
            }
            if (CheckLicenseKey(key, mBinTrial))
            {
                return LicenseType.Trial;
            }
            return LicenseType.None;
        }

        /// <summary>
        /// Check license key. Given bin file is considered to be valid.
        /// </summary>
        /// <param name="key">License key</param>
        /// <param name="fileBin">Bin file of same license type</param>
        /// <returns>true if license is correct; false otherwise</returns>
        public static bool CheckLicenseKey(string key, byte[] fileBin)
        {
            // The table is read in 16-byte blocks, the length of an MD5 hash; a shorter trailing
            // block is never compared.
            var cryptoProvider = new MD5CryptoServiceProvider();
            var s = new MemoryStream(fileBin);
            var hash = cryptoProvider.ComputeHash(Encoding.ASCII.GetBytes(key));
            var buf = new byte[hash.Length];
            while (s.Read(buf, 0, 16) == 16)
            {
                if (hash.SequenceEqual(buf))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool CheckBin(Assembly asm, string resourceName)
        {
            // The signature resource shares the name of the bin resource with ".bin" replaced by
            // ".sign"; a name without ".bin" makes IndexOf return -1 and Substring throw.
            var resName2 = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            var resource = asm.GetManifestResourceStream(resourceName);
            var signStream = new StreamReader(asm.GetManifestResourceStream(resName2));

            var sigFile = signStream.ReadLine();

            byte[] hash;
            using (var cryptoProvider = new MD5CryptoServiceProvider())
            {
                hash = cryptoProvider.ComputeHash(resource);
            }

            // Builds the hash as text such as "0x0a, 0xff, …" so it can be compared with the first
            // line of the signature, ignoring case.
            var bb = "";
            for (var i = 0; i < hash.Length; i++)
            {
                if (i != 0)
                {
                    bb += ", ";
                }
                bb += string.Format("0x{0:x2}", hash[i]);
            }

            return sigFile.Equals(bb, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Returns count of SharePoint farm front-end servers.
        /// </summary>
        /// <param name="spFarm">Current SharePoint farm</param>
        /// <returns>Count of SharePoint farm front-end servers</returns>
        public static int RequiredLicensesCount(SPFarm spFarm)
        {
            // One full key is needed for each server the solution is deployed on.
            return spFarm.Solutions[Consts.mApplicationSolutionId].DeployedServers.Count;
        }


        /// <summary>
        /// Returns right license keys only
        /// </summary>
        /// <param name="keys">Array of license keys</param>
        /// <returns>Array of right license keys</returns>
        public static string[] GetRightLicenseKeys(string[] keys)
        {
            //// check each key type
            return
                keys.Select(it => new {it, keyType = GetKeyType(it)})
                    .Where(e => e.keyType == LicenseType.Full || e.keyType == LicenseType.Trial)
                    .Select(e => e.it)
                    .Distinct()
                    .ToArray();
        }

        /// <summary>
        /// Returns full license keys only
        /// </summary>
        /// <param name="keys">Array of license keys</param>
        /// <returns>Array of full license keys</returns>
        public static string[] GetFullLicenseKeys(string[] keys)
        {
            return keys.Select(it => new { it, keyType = GetKeyType(it) })
                .Where(e => e.keyType == LicenseType.Full)
                .Select(e => e.it)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Returns trial license keys only
        /// </summary>
        /// <param name="keys">Array of license keys</param>
        /// <returns>Array of trial license keys</returns>
        public static string[] GetTrialLicenseKeys(string[] keys)
        {
            return keys.Select(it => new { it, keyType = GetKeyType(it) })
                .Where(e => e.keyType == LicenseType.Trial)
                .Select(e => e.it)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Check that license is full and have enough license keys
        /// </summary>
        /// <param name="spFarm">Current SharePoint farm</param>
        /// <param name="keys">Array of license keys</param>
        /// <returns>true is licensed, false - otherwise</returns>
        public static bool IsLicensesInstalled(SPFarm spFarm, string[] keys)
        {
            // With no deployed servers the count needed is 0, so this holds even with no keys.
            return GetFullLicenseKeys(keys).Length >= RequiredLicensesCount(spFarm);
        }

        /// <summary>
        /// Check that trial license is installed
        /// </summary>
        /// <param name="installedTime">Installation date. Null returns method true.</param>
        /// <returns>true if trial is active now, false - otherwise</returns>
        public static bool IsTrialPeriodAvailable(DateTime? installedTime, string[] keys)
        {
            return TrialPeriodRemain(installedTime, keys) > 0;
        }

        /// <summary>
        /// Return remain trial period
        /// </summary>
        /// <param name="installedTimeParam">Installation time</param>
        /// <returns>Remain period in days</returns>
        public static int TrialPeriodRemain(DateTime? installedTimeParam, string[] keys)
        {
            // A null install time counts as now, so a full trial remains.
            var installedTime = installedTimeParam ?? DateTime.Now;
            var trialKeys = GetTrialLicenseKeys(keys);
            // With no trial keys the default period still applies; for example, 3 trial keys give
            // 90 days and none give 30.
            var trialPeriodTotalTime = trialKeys.Length == 0 ? mTrialPeriodDays : trialKeys.Length*mTrialPeriodDays;
            // Whole elapsed days, truncated: 29.9 days counts as 29.
            var trialPeriodOverTime = (int) (DateTime.Now - installedTime).TotalDays;
            var trialPeriodRemainTime = trialPeriodTotalTime - trialPeriodOverTime;
            // Never below 0; on the last day the result is 0, which IsTrialPeriodAvailable treats
            // as expired.
            return trialPeriodRemainTime >= 0 ? trialPeriodRemainTime : 0;
        }

        /// <summary>
        /// Check that application is not disable by trial expired or limited license count
        /// </summary>
        /// <param name="spFarm">Current sharepoint farm</param>
        /// <param name="installedTime">Application installation time. Null - means that trial is always active</param>
        /// <param name="keys">License keys</param>
        /// <returns>true - application was never disabled, false - otherwise</returns>
        public static bool LicensingApplicationUnlocked(SPFarm spFarm, DateTime? installedTime, string[] keys)
        {
            var isLicensesInstalled = IsLicensesInstalled(spFarm, keys);
            var isTrialPeriodAvailable = IsTrialPeriodAvailable(installedTime, keys);
            // Either enough full keys or a remaining trial unlocks the application.
            return isLicensesInstalled || isTrialPeriodAvailable;
        }
    }
}
