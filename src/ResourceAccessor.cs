/*
 * Each method performs one framework or licence-engine operation and returns its result unchanged,
 * so these methods add no checks, retries or caching of their own. The nested partial classes
 * split the wrappers by use: general values, licence helpers, then licence support with the
 * LicenseState record of one product. Exceptions from the wrapped calls reach the caller as they
 * are thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using QlmLicenseLib;
using QualeDor;

namespace App.Licensing
{
    internal static partial class ResourceAccessor
    {
        /// <summary>
        /// Although time is passed by ref, it is only read; the result counts 100-nanosecond ticks
        /// since 1 January 0001.
        /// </summary>
        internal static long GetTicks(ref DateTime time, int token1, int token2)
        {
            return time.Ticks;
        }
        internal static string GetFolderPath(Environment.SpecialFolder folder, int token1, int token2)
        {
            return Environment.GetFolderPath(folder);
        }
        internal static string GetInnerText(XmlNode node, int token1, int token2)
        {
            return node.InnerText;
        }
        /// <summary>
        /// The engine's out reply overwrites the caller's ref variable; the QlmLicense shown always
        /// replies with an error element, so a following ParseLicenseResults returns false.
        /// </summary>
        internal static void ActivateLicense(QlmLicense license, string url, string activationCode, string systemId, string machineName, string qlmVersion, string userData, ref string response, int token1, int token2)
        {
            license.ActivateLicense(url, activationCode, systemId, machineName, qlmVersion, userData, out response);
        }

        internal static partial class LicenseHelper
        {
            internal static string GetMachineName(int token1, int token2)
            {
                return Environment.MachineName;
            }
            /// <summary>
            /// Removes the whole registry subtree of the product named by DefineProduct, and is
            /// silent when it is absent; without DefineProduct the path is null and the call
            /// throws.
            /// </summary>
            internal static void DeleteLicenseKeys(QlmLicense license, int token1, int token2)
            {
                license.DeleteKeys();
            }
            /// <summary>
            /// Returns true only when the reply has no error element; it then fills info, which
            /// must not be null. A null reply or an error element returns false and sets
            /// errorMessage.
            /// </summary>
            internal static bool ParseLicenseResults(QlmLicense license, string response, ref ILicenseInfo info, ref string errorMessage, int token1, int token2)
            {
                return license.ParseResults(response, ref info, ref errorMessage);
            }
            /// <summary>
            /// Always 8 bytes in machine byte order: on little-endian machines 1 gives 01 followed
            /// by seven 00 bytes.
            /// </summary>
            internal static byte[] LongToBytes(long value, int token1, int token2)
            {
                return BitConverter.GetBytes(value);
            }
            /// <summary>
            /// A document takes one root element, so appending a second element throws
            /// InvalidOperationException.
            /// </summary>
            internal static XmlNode AppendXmlChild(XmlDocument doc, XmlNode child, int token1, int token2)
            {
                return doc.AppendChild(child);
            }
            internal static void SetXmlAttribute(XmlElement element, string name, string value, int token1, int token2)
            {
                element.SetAttribute(name, value);
            }
            /// <summary>
            /// String.Concat treats a null argument as an empty string.
            /// </summary>
            internal static string ConcatStrings(string first, string second, string third, string fourth, int token1, int token2)
            {
                return String.Concat(first, second, third, fourth);
            }
            /// <summary>
            /// Uses the current culture, and throws on null, on non-numeric text or on values
            /// outside the long range.
            /// </summary>
            internal static long ParseInt64(string text, int token1, int token2)
            {
                return Int64.Parse(text);
            }
            /// <summary>
            /// The XmlNodeList indexer returns null for an index outside the list rather than
            /// throwing.
            /// </summary>
            internal static XmlNode GetNodeAt(XmlNodeList nodes, int index, int token1, int token2)
            {
                return nodes[index];
            }

            internal static partial class LicenseSupport
            {
                /// <summary>
                /// Copying this struct copies its fields, but the version info and the engine are
                /// references, so every copy shares them.
                /// </summary>
                internal struct LicenseState
                {
                    internal ProductID ProductId;
                    internal FileVersionInfo VersionInfo;
                    internal QlmLicense License;
                }

                internal static FileVersionInfo GetFileVersionInfo(string fileName, int token1, int token2)
                {
                    return FileVersionInfo.GetVersionInfo(fileName);
                }
                internal static void ReadLicenseKeys(QlmLicense license, ref string activationCode, ref string licenseKey, int token1, int token2)
                {
                    license.ReadKeys(ref activationCode, ref licenseKey);
                }
                internal static string ValidateLicense(QlmLicense license, string key, string systemId, int token1, int token2)
                {
                    return license.ValidateLicenseEx(key, systemId);
                }
                /// <summary>
                /// Opens the subkey when it exists and creates it otherwise; the caller owns the
                /// returned key and must dispose it.
                /// </summary>
                internal static RegistryKey OpenOrCreateSubKey(RegistryKey root, string name, int token1, int token2)
                {
                    return root.CreateSubKey(name);
                }
                /// <summary>
                /// Replaces every child of the node with one text node, escaping any markup
                /// characters in text.
                /// </summary>
                internal static void SetInnerText(XmlNode node, string text, int token1, int token2)
                {
                    node.InnerText = text;
                }
                internal static bool FileExists(string path, int token1, int token2)
                {
                    return File.Exists(path);
                }
                /// <summary>
                /// Replaces the document's previous content, and throws when the file is missing or
                /// is not well-formed XML.
                /// </summary>
                internal static void LoadXmlDocument(XmlDocument doc, string path, int token1, int token2)
                {
                    doc.Load(path);
                }
            }
        }
    }
}
