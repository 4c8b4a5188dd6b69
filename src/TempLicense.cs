/*
 * Tracks a per-product trial period by recording a checksummed timestamp in two places: a QWord
 * registry value under HKEY_CLASSES_ROOT, and an XML file in the common application data folder.
 * CreateInstallKey and CreateAppXml each write their record once and leave an existing one alone.
 * UpdateAppXml rewrites the XML timestamp. GetDaysOnTempLicense reads both records back, verifies
 * their checksums and turns them into the number of days left. Both records use the checksum rule
 * shared by CalcCheckSum and ValidUTDate, and the internal methods at the end are thin forwarding
 * wrappers.
 */
using System;
using System.IO;
using System.Security.Policy;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using QlmLicenseLib;
using App.Licensing;
using LicenseHelper = App.Licensing.ResourceAccessor.LicenseHelper;
using LicenseSupport = App.Licensing.ResourceAccessor.LicenseHelper.LicenseSupport;

namespace QualeDor
    {
    /// <summary>
    /// The integer value of a member, converted to a string, is appended to the registry value
    /// name, so None gives the suffix 0 and TuneCalc gives 3.
    /// </summary>
    public enum ProductID
        {
        None,
        LoopSim,
        AdvSim,
        TuneCalc,
        }
    public class TempLicense
        {
        /// <summary>
        /// Runs once before the first member access, so LicenseSupport.EnsureResourceResolver has
        /// already been called before any method decodes a resource.
        /// </summary>
        static TempLicense()
            {
            LicenseSupport.EnsureResourceResolver();
            }
        /// <summary>
        /// Accepts a value only when byte 0 of the bytes from LicenseHelper.LongToBytes equals the
        /// XOR of bytes 1 through 7, which is the rule CalcCheckSum writes. A value failing this
        /// makes GetDaysOnTempLicense return -1.
        /// </summary>
        private static bool ValidUTDate(Int64 UTDate)
            {
            byte[] b = LicenseHelper.LongToBytes(UTDate, 297, 349);
            byte chsum = (byte)(b[7] ^ b[6] ^ b[5] ^ b[4] ^ b[3] ^ b[2] ^ b[1]);
            return b[0] == chsum;
            }
        /// <summary>
        /// Overwrites byte 0 with the XOR of bytes 1 through 7 and rebuilds the Int64 from those
        /// bytes, so the returned value carries the check byte that ValidUTDate tests.
        /// </summary>
        private static void CalcCheckSum(ref Int64 UTDate)
            {
            byte[] b = LicenseHelper.LongToBytes(UTDate, 281, 365);
            b[0] = (byte)(b[7] ^ b[6] ^ b[5] ^ b[4] ^ b[3] ^ b[2] ^ b[1]);
            UTDate = BitConverter.ToInt64(b, 0);
            }
        public static void CreateInstallKey(ProductID prodID)
            {
            DateTime currTime = License.CurrentTime(29, 38);
            Int64 UTDate1 = ResourceAccessor.GetTicks(ref currTime, 967, 980);
            CalcCheckSum(ref UTDate1);
            RegistryKey Key = LicenseSupport.OpenOrCreateSubKey(Registry.ClassesRoot, LicenseSupport.DecodeResource(1744773483, 2), 680, 715);
            string prodID_S = ((int)prodID).ToString();
            // Returns early if a value for this product already exists, so a later call never
            // overwrites the first recorded time.
            if (GetRegistryValue(Key, License.ConcatStrings(LicenseSupport.DecodeResource(1744773473, 0), prodID_S, 147, 169), 478, 386) != null) return;
            // Stored as QWord, so GetDaysOnTempLicense can cast the value it reads back directly
            // to Int64.
            Key.SetValue(LicenseSupport.DecodeResource(1744773473, 0) + prodID_S, UTDate1, RegistryValueKind.QWord);
            }
        public static void CreateAppXml(ProductID prodID)
            {
            // Create XML file for product
            string ProdName = License.AppNameFromProdID(prodID);
            DateTime currTime = License.CurrentTime(120, 67);
            Int64 UTDate1 = ResourceAccessor.GetTicks(ref currTime, 205, 222);
            CalcCheckSum(ref UTDate1);

            // The document is built as a declaration, then a root, then one element with an
            // attribute naming the product, holding a single child whose text is the checksummed
            // ticks.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = License.CreateXmlDeclaration(doc, LicenseSupport.DecodeResource(1744773479, 3), null, null, 446, 433);
            LicenseHelper.AppendXmlChild(doc, xmldecl, 26, 28);

            XmlElement root = License.CreateXmlElement(doc, LicenseSupport.DecodeResource(1744773497, 3), 738, 677);
            LicenseHelper.AppendXmlChild(doc, root, 622, 616);
            XmlElement LicenseKeys = License.CreateXmlElement(doc, LicenseSupport.DecodeResource(1744773492, 3), 563, 628);
            LicenseHelper.SetXmlAttribute(LicenseKeys, LicenseSupport.DecodeResource(1744773443, 2), License.ConcatStrings(LicenseSupport.DecodeResource(1744773459, 8), ProdName, 890, 832), 191, 146);
            XmlElement UTDate = License.CreateXmlElement(doc, LicenseSupport.DecodeResource(1744773417, 2), 447, 504);
            LicenseSupport.SetInnerText(UTDate, UTDate1.ToString(), 554, 532);

            LicenseKeys.AppendChild(UTDate);
            root.AppendChild(LicenseKeys);

            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            path += LicenseSupport.DecodeResource(1744773410, 1) + ProdName;
            // CreateDirectory does nothing when the folder already exists; the file-existence
            // check below then keeps the first saved timestamp.
            Directory.CreateDirectory(path);
            path += LicenseSupport.DecodeResource(1744773434, 8);
            if (File.Exists(path)) return;
            doc.Save(path);
            }
        public static void UpdateAppXml(ProductID prodID)
            {
            // Update XML file
            string ProdName = License.AppNameFromProdID(prodID);
            string path = LicenseHelper.ConcatStrings(ResourceAccessor.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, 834, 849), LicenseSupport.DecodeResource(1744773415, 4), ProdName, LicenseSupport.DecodeResource(1744773431, 5), 686, 766);
            if (!LicenseSupport.FileExists(path, 262, 317)) return;
            XmlDocument doc = new XmlDocument();
            LicenseSupport.LoadXmlDocument(doc, path, 390, 472);
            XmlNodeList UTDates = FindElementsByTag(doc, LicenseSupport.DecodeResource(1744773411, 8), 536, 559);
            // The method exits without changes when the file is missing or the lookup returns
            // null.
            if (UTDates == null) return;
            DateTime currTime = License.CurrentTime(111, 84);
            Int64 UTDate = currTime.Ticks;
            CalcCheckSum(ref UTDate);
            // Only the first matching element is rewritten, using checksummed ticks taken directly
            // from currTime.
            UTDates[0].InnerText = UTDate.ToString();
            doc.Save(path);
            }
        public static int GetDaysOnTempLicense(ProductID prodID)
            {
            Int64 UTDate;
            // -1 is the single result for every failure: a missing key or value, a bad checksum, a
            // missing file, a clock set before the XML date, or an elapsed period.
            int ret = -1;
            TimeSpan tempPeriod = License.DaysToTimeSpan(7d, 697, 666);
            RegistryKey Key = LicenseSupport.OpenOrCreateSubKey(Registry.ClassesRoot, LicenseSupport.DecodeResource(1744773482, 3), 883, 791);
            if (Key == null) return ret;
            string prodID_S = ((int)prodID).ToString();
            object Val = GetRegistryValue(Key, License.ConcatStrings(LicenseSupport.DecodeResource(1744773472, 1), prodID_S, 732, 742), 594, 526);
            if (Val == null) return ret;
            // The value must be a boxed Int64, as written by CreateInstallKey; Date1 below is
            // built from it and marks the start of the period.
            UTDate = (Int64)Val;
            if (!ValidUTDate(UTDate)) return ret;
            string ProdName = License.AppNameFromProdID(prodID);
            string path = LicenseHelper.ConcatStrings(ResourceAccessor.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, 731, 712), LicenseSupport.DecodeResource(1744773408, 3), ProdName, LicenseSupport.DecodeResource(1744773427, 1), 123, 43);
            if (!LicenseSupport.FileExists(path, 631, 588)) return ret;
            XmlDocument doc = new XmlDocument();
            LicenseSupport.LoadXmlDocument(doc, path, 244, 170);
            XmlNodeList UTDates = FindElementsByTag(doc, LicenseSupport.DecodeResource(1744773416, 3), 965, 1010);
            if (UTDates == null) return ret;
            // Reads the text of the first matching node and parses it; Date2 below is built from
            // it and must also pass the checksum test.
            Int64 UTDate2 = LicenseHelper.ParseInt64(ResourceAccessor.GetInnerText(LicenseHelper.GetNodeAt(UTDates, 0, 481, 400), 98, 44), 560, 599);
            if (!ValidUTDate(UTDate2)) return ret;

            DateTime Date1 = new DateTime(UTDate);
            DateTime Date2 = new DateTime(UTDate2);

            DateTime CurrTime = DateTime.Now;
            // The XML timestamp acts as a lower bound, so a current time earlier than it returns
            // -1.
            if (CurrTime < Date2) return ret;
            if (CurrTime > Date1 + tempPeriod)
                {
                //License has expired
                return ret;
                }
            // One extra day is added before taking the whole Days value, which truncates. For
            // example, with a seven-day period and a start 2.5 days ago, diff is 7 + 1 - 2.5 = 5.5
            // days and the result is 5. At the exact expiry instant the result is 1.
            TimeSpan diff = Date1 + tempPeriod + TimeSpan.FromDays(1) - CurrTime;
            ret = diff.Days;
            return ret;
            }
        /// <summary>
        /// Neither int parameter of this wrapper or the ones after it is read; each call only
        /// forwards to the framework or QLM member it wraps.
        /// </summary>
        internal static Type ResolveType(RuntimeTypeHandle handle, int token1, int token2)
            {
            return Type.GetTypeFromHandle(handle);
            }
        /// <summary>
        /// Returns null when the named value is absent, which both registry callers treat as "no
        /// record".
        /// </summary>
        internal static object GetRegistryValue(RegistryKey key, string name, int token1, int token2)
            {
            return key.GetValue(name);
            }
        internal static XmlNodeList FindElementsByTag(XmlDocument doc, string tagName, int token1, int token2)
            {
            return doc.GetElementsByTagName(tagName);
            }
        internal static ELicenseStatus GetLicenseStatus(QlmLicense license, int token1, int token2)
            {
            return license.GetStatus();
            }
        internal static void SetEncryptionKey(QlmLicense license, string key, int token1, int token2)
            {
            license.CommunicationEncryptionKey = key;
            }
        internal static string GetLegalCopyright(FileVersionInfo info, int token1, int token2)
            {
            return info.LegalCopyright;
            }
        internal static Assembly GetOwnAssembly(int token1, int token2)
            {
            return Assembly.GetExecutingAssembly();
            }
        internal static Evidence GetAssemblyEvidence(Assembly assembly, int token1, int token2)
            {
            return assembly.Evidence;
            }
        }
    }
