/*
 * Tests License and TempLicense through their public members, using TuneCalc and a copy of the
 * test assembly as the product's host file. The tests share state: a dated value under a Classes
 * Root key, the product's keys in the current user's registry, and an XML file under common
 * application data. The constructor clears all three through Dispose before each test, and xUnit
 * calls Dispose again after it. Stamp, SetInstallDate and SetXmlDate write stamped dates straight
 * into the stores to drive expiry and checksum failures.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using QlmLicenseLib;
using VelvoniaUtilities;
using Xunit;
using LicenseSupport = App.Licensing.ResourceAccessor.LicenseHelper.LicenseSupport;

// The tests share the registry and the temporary licence's XML file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QualeDor.Tests
{
    /// <summary>
    /// License and TempLicense as a host program calls them. Each test starts and ends with no
    /// temporary licence and no stored keys of the product.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        private const ProductID Product = ProductID.TuneCalc;
        private static readonly string InstallKey = LicenseSupport.DecodeResource(1744773481, 0);
        /// <summary>
        /// Appending the product's number gives each product its own value under the shared install
        /// key.
        /// </summary>
        private static readonly string DateValue = LicenseSupport.DecodeResource(1744773473, 0) + (int)Product;
        private static readonly string XmlFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + LicenseSupport.DecodeResource(1744773411, 0) + "XT-Tuner";
        private static readonly string XmlPath = XmlFolder + LicenseSupport.DecodeResource(1744773426, 0);
        private readonly License license;

        /// <summary>
        /// xUnit builds a new instance for each test, so this cleanup also removes whatever an
        /// earlier failed run left behind.
        /// </summary>
        public LicenseTests()
        {
            // This assembly, with its version and copyright, stands for the host program's file.
            File.Copy(typeof(LicenseTests).Assembly.Location, "XT-Tuner" + LicenseSupport.DecodeResource(1744773378, 0), true);
            license = new License(Product);
            Dispose();
        }

        public void Dispose()
        {
            // The install key is deleted only when it is empty, so values kept there for other
            // products survive; DeleteValue with false and File.Delete both allow the item to be
            // missing.
            license.DeleteQlmKeys();
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(InstallKey))
            {
                key.DeleteValue(DateValue, false);
                if (key.ValueCount == 0) Registry.ClassesRoot.DeleteSubKey(InstallKey);
            }
            File.Delete(XmlPath);
            // Directory.Delete throws when the folder is not empty.
            if (Directory.Exists(XmlFolder)) Directory.Delete(XmlFolder);
        }

        [Fact]
        public void OpensTheProductsLicenceFromTheHostFile()
        {
            Assert.Equal("XT-Tuner", license.AppName);
            Assert.Equal(new[] { 3, 1, 4 }, new[] { license.MajorVersion, license.MinorVersion, license.BuildVersion });
            Assert.Equal("Copyright (c) Security tests", license.Copyright);
        }

        [Fact]
        public void SystemIdIsTheCrc16OfTheMachineName()
        {
            // 0xBB3D is the known check value of this CRC on the text "123456789", which confirms
            // the polynomial and the zero start value.
            Assert.Equal(0xBB3D, Crc16.ChecksumFromString("123456789"));
            Assert.Equal(Crc16.ChecksumFromString(Environment.MachineName).ToString(), license.SystemID);
        }

        [Fact]
        public void StoredKeysAreReadThenDeleted()
        {
            // The keys are written through a separate engine defined with the same product number
            // and name, so they land at the registry path that License reads.
            StoreKeys("AC-1", "LK-1");
            Assert.Equal(new[] { "AC-1", "LK-1" }, ReadKeys());
            license.DeleteQlmKeys();
            Assert.Equal(new[] { String.Empty, String.Empty }, ReadKeys());
        }

        [Fact]
        public void ActivationIsRefusedWithAnErrorAndKeepsTheStoredKeys()
        {
            StoreKeys("AC-1", "LK-1");
            string localError = String.Empty;
            string remoteError = String.Empty;
            // Both activation routes fail with a message, and the stored pair from before is not
            // touched.
            Assert.False(license.ActivateLocal("AC-2", "LK-2", ref localError));
            Assert.False(license.ActivateRemote("AC-2", ref remoteError));
            Assert.NotEqual(String.Empty, localError);
            Assert.NotEqual(String.Empty, remoteError);
            Assert.Equal(new[] { "AC-1", "LK-1" }, ReadKeys());
        }

        [Fact]
        public void KeyChecksRejectKeysTheEngineDoesNotValidate()
        {
            Assert.False(license.IsValidActivationCode("AC-1"));
            Assert.False(license.IsValidLicenseCode("LK-1"));
        }

        [Fact]
        public void StateFollowsTheTemporaryLicence()
        {
            Assert.False(license.IsValid || license.IsPermanent || license.IsTrial || license.IsTemp || license.IsWrongVersion);
            // With no temporary licence and no keys, -1 stands for no days left.
            Assert.Equal(-1, license.DaysLeft);
            Install();
            Assert.True(license.IsTemp && license.IsValid);
            Assert.False(license.IsPermanent || license.IsTrial);
            // The full seven days remain on the day of installation.
            Assert.Equal(7, license.DaysLeft);
        }

        [Fact]
        public void TemporaryLicenceLastsSevenDaysAndUpdateAppXmlKeepsIt()
        {
            Assert.Equal(-1, TempLicense.GetDaysOnTempLicense(Product));
            Install();
            Assert.Equal(7, TempLicense.GetDaysOnTempLicense(Product));
            SetInstallDate(Stamp(DateTime.Now.AddDays(-3)));
            // An install date three days back leaves 7 - 3 = 4 days.
            Assert.Equal(4, TempLicense.GetDaysOnTempLicense(Product));
            // A last start in the future means the clock was turned back.
            SetXmlDate(Stamp(DateTime.Now.AddDays(1)));
            Assert.Equal(-1, TempLicense.GetDaysOnTempLicense(Product));
            // Writing the current time as the last start removes the future date, so the count is
            // again based on the install date.
            TempLicense.UpdateAppXml(Product);
            Assert.Equal(4, TempLicense.GetDaysOnTempLicense(Product));
        }

        [Fact]
        public void TemporaryLicenceEndsWhenExpiredOrADateFailsItsChecksum()
        {
            Install();
            long now = Stamp(DateTime.Now);
            // The margin of 0.01 days keeps the time between Stamp and the check from making the
            // date fall exactly at seven days.
            SetInstallDate(Stamp(DateTime.Now.AddDays(-7.01)));
            Assert.Equal(-1, TempLicense.GetDaysOnTempLicense(Product));
            // The stamped value moves by one tick, so the date itself stays valid and only the
            // checksum can reject it.
            SetInstallDate(now ^ 1);
            Assert.Equal(-1, TempLicense.GetDaysOnTempLicense(Product));
            SetInstallDate(now);
            // The install date is made valid again, so that this rejection comes from the XML date
            // alone.
            SetXmlDate(now ^ 1);
            Assert.Equal(-1, TempLicense.GetDaysOnTempLicense(Product));
        }

        private static void Install()
        {
            TempLicense.CreateInstallKey(Product);
            TempLicense.CreateAppXml(Product);
        }

        /// <summary>
        /// CalcCheckSum takes its argument by ref, and Invoke writes ref results back into args, so
        /// the stamped value is read from args[0].
        /// </summary>
        private static long Stamp(DateTime time)
        {
            object[] args = { time.Ticks };
            typeof(TempLicense).GetMethod("CalcCheckSum", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return (long)args[0];
        }

        private static void SetInstallDate(long date)
        {
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(InstallKey))
            {
                // Written as a QWord so that the full 64-bit stamp is kept.
                key.SetValue(DateValue, date, RegistryValueKind.QWord);
            }
        }

        private static void SetXmlDate(long date)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(XmlPath);
            // Only the first element with that tag is changed; if there is none, the indexer
            // returns null and the assignment throws.
            doc.GetElementsByTagName(LicenseSupport.DecodeResource(1744773419, 0))[0].InnerText = date.ToString();
            doc.Save(XmlPath);
        }

        private void StoreKeys(string activationCode, string licenseKey)
        {
            QlmLicense engine = new QlmLicense();
            engine.DefineProduct((int)Product, license.AppName, license.MajorVersion, license.MinorVersion, String.Empty, String.Empty);
            engine.StoreKeys(activationCode, licenseKey);
        }

        private string[] ReadKeys()
        {
            // Starting from null shows that ReadQlmKeys sets both values even when nothing is
            // stored.
            string activationCode = null;
            string licenseKey = null;
            license.ReadQlmKeys(ref activationCode, ref licenseKey);
            return new[] { activationCode, licenseKey };
        }
    }
}
