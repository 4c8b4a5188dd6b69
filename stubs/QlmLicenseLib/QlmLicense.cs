// Stand-in for the QlmLicenseLib licence engine, which no package registry serves. It validates
// no key, and it reaches no licence server: every activation is refused. It only keeps the keys
// of the defined product, in the current user's registry.
using System;
using System.Xml;
using Microsoft.Win32;

namespace QlmLicenseLib
{
    /// <summary>
    /// The licence status flags.
    /// </summary>
    [Flags]
    public enum ELicenseStatus
    {
        /// <summary>A licence key is in force.</summary>
        lsLicensed = 1,
        /// <summary>The key grants a trial only.</summary>
        lsNotAuthorized = 2,
        /// <summary>The key never expires.</summary>
        lsPermanent = 4,
        /// <summary>The key is for another version.</summary>
        lsWrongVersion = 8
    }

    /// <summary>
    /// The keys that a licence server's reply carries.
    /// </summary>
    public interface ILicenseInfo
    {
        /// <summary>The activation key.</summary>
        string ActivationKey { get; set; }
        /// <summary>The computer-bound licence key.</summary>
        string ComputerKey { get; set; }
    }

    /// <summary>
    /// The keys that a licence server's reply carries.
    /// </summary>
    public class LicenseInfo : ILicenseInfo
    {
        /// <summary>The activation key.</summary>
        public string ActivationKey { get; set; }
        /// <summary>The computer-bound licence key.</summary>
        public string ComputerKey { get; set; }
    }

    /// <summary>
    /// The licence engine of one product.
    /// </summary>
    public class QlmLicense
    {
        private string keysPath;

        /// <summary>The public key that licence keys are checked against.</summary>
        public string PublicKey { get; set; }

        /// <summary>The key of the licence server's replies.</summary>
        public string CommunicationEncryptionKey { get; set; }

        /// <summary>The days the last validated key has left: -1, as no key is validated.</summary>
        public int DaysLeft
        {
            get { return -1; }
        }

        /// <summary>
        /// Names the product whose keys this engine keeps.
        /// </summary>
        public void DefineProduct(int productId, string productName, int majorVersion, int minorVersion, string encryptionKey, string productGuid)
        {
            keysPath = @"Software\QlmLicenseLib\" + productName + " " + productId;
        }

        /// <summary>
        /// Stores the product's keys.
        /// </summary>
        public void StoreKeys(string activationKey, string computerKey)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keysPath))
            {
                key.SetValue("ActivationKey", activationKey);
                key.SetValue("ComputerKey", computerKey);
            }
        }

        /// <summary>
        /// Reads the product's stored keys, empty strings where none are stored.
        /// </summary>
        public void ReadKeys(ref string activationKey, ref string computerKey)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keysPath))
            {
                activationKey = (key == null) ? String.Empty : (string)key.GetValue("ActivationKey", String.Empty);
                computerKey = (key == null) ? String.Empty : (string)key.GetValue("ComputerKey", String.Empty);
            }
        }

        /// <summary>
        /// Deletes the product's stored keys.
        /// </summary>
        public void DeleteKeys()
        {
            Registry.CurrentUser.DeleteSubKeyTree(keysPath, false);
        }

        /// <summary>
        /// Validates a licence key for a computer, and returns the error text.
        /// </summary>
        public string ValidateLicenseEx(string key, string computerId)
        {
            return "The license key is not valid.";
        }

        /// <summary>
        /// The status that the last validation left: none of the flags, as no key is validated.
        /// </summary>
        public ELicenseStatus GetStatus()
        {
            return default(ELicenseStatus);
        }

        /// <summary>
        /// Asks the licence server to activate a key; the server is not reached, so the reply
        /// refuses.
        /// </summary>
        public void ActivateLicense(string url, string activationKey, string computerId, string computerName, string qlmVersion, string userData, out string response)
        {
            response = "<reply><error>The license server cannot be reached: activation refused.</error></reply>";
        }

        /// <summary>
        /// Reads a licence server's reply into the keys, or its error into the message.
        /// </summary>
        /// <returns>True when the reply carries keys, false on an error or no reply.</returns>
        public bool ParseResults(string response, ref ILicenseInfo info, ref string message)
        {
            if (response == null)
            {
                message = "No reply from the license server.";
                return false;
            }
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(response);
            XmlNode error = reply.SelectSingleNode("/reply/error");
            if (error != null)
            {
                message = error.InnerText;
                return false;
            }
            info.ActivationKey = reply.SelectSingleNode("/reply/activationKey").InnerText;
            info.ComputerKey = reply.SelectSingleNode("/reply/computerKey").InnerText;
            return true;
        }
    }
}
