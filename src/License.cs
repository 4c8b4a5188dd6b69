using System;
using System.Linq;
using System.Xml;
using VelvoniaUtilities;
using QlmLicenseLib;
using App.Licensing;
using LicenseHelper = App.Licensing.ResourceAccessor.LicenseHelper;
using LicenseSupport = App.Licensing.ResourceAccessor.LicenseHelper.LicenseSupport;
using LicenseState = App.Licensing.ResourceAccessor.LicenseHelper.LicenseSupport.LicenseState;

namespace QualeDor
{
    /// <summary>
    /// The License class provides methods for accessing licensing 
    /// functionality.
    /// </summary>
    public class License
    {
        private LicenseState state;
        /// <summary>
        /// Constructor with a provided product ID.
        /// </summary>
        public License(ProductID productID)
        {
            state.ProductId = productID;
            // The version info must be set before DefineProduct below, because MajorVersion and
            // MinorVersion read from it.
            state.VersionInfo = LicenseSupport.GetFileVersionInfo(AppName + LicenseSupport.DecodeResource(1744773382, 4), 677, 741);

            // Init license-related stuff...
            state.License = new QlmLicense();
            // The product has to be defined before the public key is assigned and before any
            // validate or store call on the engine.
            state.License.DefineProduct((int)this.ProdID, this.AppName, MajorVersion, MinorVersion,
                LicenseSupport.DecodeResource(1744773400, 3), PidOnlineGuid.ToString());
            state.License.PublicKey = GetPublicKey();
        }

        /// <summary>
        /// Reads the Qlm activation and license keys from 
        /// the protected storage area.
        /// </summary>
        public void ReadQlmKeys(ref string activationCode, ref string licenseKey)
        {
            // Both outputs are reset first so a failed read never leaves the caller's previous
            // values in place.
            activationCode = String.Empty;
            licenseKey = String.Empty;
            LicenseSupport.ReadLicenseKeys(state.License, ref activationCode, ref licenseKey, 666, 689);
        }

        /// <summary>
        /// Deletes the Qlm activation and license keys from the
        /// protected storage area.
        /// </summary>
        public void DeleteQlmKeys()
        {
            LicenseHelper.DeleteLicenseKeys(state.License, 916, 999);
        }

        /// <summary>
        /// Activates the program for use via a local license.
        /// </summary>
        /// <param name="activationCode">The permanent key to store.</param>
        /// <param name="licenseKey">The license key to store.</param>
        /// <param name="errorMessage">Error details, if any - empty string otherwise.</param>
        /// <returns>True if everything succeeded; false otherwise.</returns>
        public bool ActivateLocal(string activationCode, string licenseKey, ref string errorMessage)
        {
            // Validation sets the engine's internal status, and the status read on the next line
            // depends on it. Keep this call first.
            errorMessage = LicenseSupport.ValidateLicense(state.License, licenseKey, SystemID, 654, 749);

            ELicenseStatus status = TempLicense.GetLicenseStatus(state.License, 475, 407);

            // Both the licensed and not-authorized statuses count as success here. This is the
            // same pair the trial check relies on, so a key that only grants a trial is still
            // stored.
            bool activated = (status == ELicenseStatus.lsNotAuthorized || status == ELicenseStatus.lsLicensed);

            // Keys are written to storage only after the status check passes, so a rejected key
            // never replaces stored keys.
            if (activated) state.License.StoreKeys(activationCode, licenseKey);

            return activated;
        }

        /// <summary>
        /// Activates the program for use via a remote license.
        /// </summary>
        /// <param name="activationCode">String containing the license code.</param>
        /// <param name="errorMessage">Error message, if an error occurs.</param>
        /// <returns>True on success, false otherwise.</returns>
        public bool ActivateRemote(string activationCode, ref string errorMessage)
        {
            string cstLicSvr = "LICENSE_ENCRYPTION_KEY_PLACEHOLDER";
            string cstWebAddr = "https://license.example/license/activate.php";
            string qlmVersion = LicenseSupport.DecodeResource(1744773512, 0);
            string licenseKey = null;

            // The encryption key must be set before the online call so the engine can handle the
            // server's reply.
            TempLicense.SetEncryptionKey(state.License, cstLicSvr, 456, 462);

            // The reply is returned through licenseKey. It stays null if the call sets nothing,
            // and the parse below must cope with that.
            ResourceAccessor.ActivateLicense(state.License, cstWebAddr, activationCode, SystemID,
                LicenseHelper.GetMachineName(492, 511), qlmVersion, String.Empty, ref licenseKey, 493, 420);

            ILicenseInfo Info = new LicenseInfo();

            // Parsing is relied on for both success and error text. On failure nothing is stored
            // and errorMessage holds what the parser set.
            if (LicenseHelper.ParseLicenseResults(state.License, licenseKey, ref Info, ref errorMessage, 129, 161))
            {
                // An empty activation key in the server reply falls back to the code the caller
                // passed in, so there is always an activation key to store.
                string acKey = (Info.ActivationKey == String.Empty) ? activationCode : Info.ActivationKey;
                state.License.StoreKeys(acKey, Info.ComputerKey);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks whether the given activation code is valid - no storage 
        /// actions are performed.
        /// </summary>
        /// <param name="activationCode">The activation code to check.</param>
        /// <returns>True if activation code is valid; false otherwise.</returns>
        public bool IsValidActivationCode(string activationCode)
        {
            // An empty system ID is passed because only the activation code is checked here, not
            // the machine binding.
            LicenseSupport.ValidateLicense(state.License, activationCode, String.Empty, 38, 69);
            ELicenseStatus status = TempLicense.GetLicenseStatus(state.License, 532, 600);

            // The status is compared as a whole value, so a code passes only when the permanent
            // flag comes with exactly one of the licensed or not-authorized flags. Any extra flag,
            // such as wrong version, makes it fail.
            return (status == (ELicenseStatus.lsPermanent | ELicenseStatus.lsLicensed)
                || status == (ELicenseStatus.lsPermanent | ELicenseStatus.lsNotAuthorized));
        }

        /// <summary>
        /// Checks whether the given license key is valid.
        /// </summary>
        /// <param name="licenseKey">The license key to check.</param>
        /// <returns>True if license key is valid; false otherwise.</returns>
        public bool IsValidLicenseCode(string licenseKey)
        {
            LicenseSupport.ValidateLicense(state.License, licenseKey, SystemID, 1011, 912);
            ELicenseStatus status = TempLicense.GetLicenseStatus(state.License, 402, 478);

            return (status == ELicenseStatus.lsNotAuthorized || status == ELicenseStatus.lsLicensed);
        }

        /// <summary>
        /// Indicates whether the license is invalid on account of the version 
        /// being used. If true, the license must be replaced by visiting the 
        /// web site.
        /// </summary>
        public bool IsWrongVersion
        {
            get
            {
                ELicenseStatus status = TempLicense.GetLicenseStatus(state.License, 369, 317);
                // This is a bit test, so wrong version is detected even when it is combined with
                // other status flags.
                return ((status & ELicenseStatus.lsWrongVersion) == ELicenseStatus.lsWrongVersion);
            }
        }

        /// <summary>
        /// Tells you whether the full program is activated, or if a temp or 
        /// trial license is in force.
        /// </summary>
        public bool IsValid
        {
            // The non-short-circuit | evaluates all three checks every time, so each re-reads and
            // revalidates the stored keys.
            get { return this.IsPermanent | this.IsTemp | this.IsTrial; }
        }

        /// <summary>
        /// Indicates whether the license is permanent.
        /// </summary>
        public bool IsPermanent
        {
            get
            {
                string activationCode = String.Empty;
                string licenseKey = String.Empty;

                // Reading then validating refreshes the engine state from storage. GetStatus on
                // its own would report whatever the last validation left behind.
                LicenseSupport.ReadLicenseKeys(state.License, ref activationCode, ref licenseKey, 841, 866);
                LicenseSupport.ValidateLicense(state.License, licenseKey, SystemID, 94, 61);

                // The status must equal lsLicensed exactly. A combined flag such as wrong version
                // makes this false.
                return (state.License.GetStatus() == ELicenseStatus.lsLicensed);
            }
        }

        /// <summary>
        /// Indiates whether the license is temporary.
        /// </summary>
        public bool IsTemp
        {
            get
            {
                // Zero counts as temporary, so a temporary licence is still valid on its last day.
                return TempLicense.GetDaysOnTempLicense(state.ProductId) >= 0;
            }
        }

        /// <summary>
        /// Indicates whether the license is for a trial period.
        /// </summary>
        public bool IsTrial
        {
            get
            {
                string activationCode = String.Empty;
                string licenseKey = String.Empty;

                LicenseSupport.ReadLicenseKeys(state.License, ref activationCode, ref licenseKey, 180, 159);
                LicenseSupport.ValidateLicense(state.License, licenseKey, SystemID, 586, 553);

                return (state.License.GetStatus() == ELicenseStatus.lsNotAuthorized);
            }
        }

        /// <summary>
        /// Returns the number of days left.
        /// </summary>
        public int DaysLeft
        {
            get
            {
                int nTemp = TempLicense.GetDaysOnTempLicense(state.ProductId);

                int nVal;

                // The trial check reads and validates the stored keys again, which leaves the
                // engine status reflecting the stored licence before the non-trial branch reads
                // DaysLeft.
                if (IsTrial)
                {
                    nVal = -1;
                }
                else
                {
                    nVal = state.License.DaysLeft;
                }

                // This takes the larger of the temporary days and the engine's days. Both may be
                // negative. A trial forces the engine side to -1, so a trial with no temporary
                // licence reports -1. A temporary licence with 5 days left reports 5 whatever the
                // engine holds.
                return Math.Max(nTemp, nVal);
            }
        }

        /// <summary>
        /// Gets the product ID.
        /// </summary>
        public ProductID ProdID { get { return state.ProductId; } }

        /// <summary>
        /// Gets the app name. This is based on the product ID supplied.
        /// </summary>
        public string AppName
        {
            get
            {
                return AppNameFromProdID(state.ProductId);
            }
        }
        /// <summary>
        /// Gets the number string that uniquely identifies this system. 
        /// The number is the CRC-16 value of the machine name.
        /// </summary>
        public string SystemID
        {
            get
            {
                // The machine name is hashed so the system ID is the same on every call on this
                // machine. Renaming the machine changes the ID, and keys validated against the old
                // ID no longer match.
                return Crc16.ChecksumFromString(LicenseHelper.GetMachineName(39, 52)).ToString();
            }
        }

        /// <summary>
        /// Gets the major version of this application.
        /// </summary>
        public int MajorVersion
        {
            get
            {
                return state.VersionInfo.FileMajorPart;
            }
        }

        /// <summary>
        /// Gets the minor version of this application.
        /// </summary>
        public int MinorVersion
        {
            get
            {
                return state.VersionInfo.FileMinorPart;
            }
        }

        /// <summary>
        /// Gets the build version of this application.
        /// </summary>
        public int BuildVersion
        {
            get
            {
                return state.VersionInfo.FileBuildPart;
            }
        }

        /// <summary>
        /// Gets the copyright message associated with this application.
        /// </summary>
        public string Copyright
        {
            get { return TempLicense.GetLegalCopyright(state.VersionInfo, 668, 705); }
        }

        /// <summary>
        /// Returns the string corresponding to a product ID.
        /// </summary>
        /// <param name="id">Product ID.</param>
        /// <returns>String naming the product.</returns>
        public static string AppNameFromProdID(ProductID id)
        {
            switch (id)
            {
                case ProductID.LoopSim: return "XT-Minor Step";
                case ProductID.AdvSim: return "XTMinorVersion";
                case ProductID.TuneCalc: return "XT-Tuner";
            }
            // Unlisted IDs fall back to the first product's name, so this never returns null.
            return "XT-Minor Step";
        }

        /// <summary>
        /// Gets the GUID that identifies the product to the licensing system.
        /// </summary>
        private Guid PidOnlineGuid
        {
            get
            {
                switch (state.ProductId)
                {
                    case ProductID.LoopSim: return new Guid("00000000-0000-0000-0000-000000000000");
                    case ProductID.AdvSim: return new Guid();
                    case ProductID.TuneCalc: return new Guid();
                }

                // Unlisted products get an empty GUID.
                return Guid.Empty;
            }
        }


        /// <summary>
        /// Gets the public key used for validating your permanent license key 
        /// against the Qlm protected storage area.
        /// </summary>
        /// <returns>String containing the appropriate public key.</returns>
        string GetPublicKey()
        {
            switch (state.ProductId)
            {
                case ProductID.LoopSim: return "<RSAKeyValue><Exponent>AQAB</Exponent><Modulus>rX6a8etKqQt6/lhB76fiiPrp1TGO6umfKnVK1l47aFMtFkQvYpZwRnoiVYHkKIc08VZBL1d0cM61kmUuLNsa2hGRV8Agoh0uOGajb6brG+JdgKA5v8iUmikVlNhuJMvbbEPwq+IoKVkqHT2Zq3SaGDAU8QW4/vzMN5QKGaHbrcM=</Modulus></RSAKeyValue>";
                case ProductID.AdvSim: return String.Empty;
                case ProductID.TuneCalc: return String.Empty;
            }

            // Unlisted products get an empty public key.
            return String.Empty;
        }
        internal static DateTime CurrentTime(int token1, int token2)
        {
            return DateTime.Now;
        }
        internal static string ConcatStrings(string first, string second, int token1, int token2)
        {
            return String.Concat(first, second);
        }
        internal static XmlDeclaration CreateXmlDeclaration(XmlDocument doc, string version, string encoding, string standalone, int token1, int token2)
        {
            return doc.CreateXmlDeclaration(version, encoding, standalone);
        }
        internal static XmlElement CreateXmlElement(XmlDocument doc, string name, int token1, int token2)
        {
            return doc.CreateElement(name);
        }
        internal static TimeSpan DaysToTimeSpan(double days, int token1, int token2)
        {
            return TimeSpan.FromDays(days);
        }
    }
}
