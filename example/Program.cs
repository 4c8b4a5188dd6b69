using System;
using QualeDor;

namespace LoopSim
{
    /// <summary>
    /// The host program of LoopSim, doing only its licensing part.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Keeps the temporary licence as the installer and start-up do, reports the licence, and
        /// tries ActivateLocal when given an activation code and a licence key.
        /// </summary>
        private static void Main(string[] args)
        {
            TempLicense.CreateInstallKey(ProductID.LoopSim);
            TempLicense.CreateAppXml(ProductID.LoopSim);
            TempLicense.UpdateAppXml(ProductID.LoopSim);

            License license = new License(ProductID.LoopSim);
            string activationCode = String.Empty;
            string licenseKey = String.Empty;
            license.ReadQlmKeys(ref activationCode, ref licenseKey);
            Console.WriteLine("AppName: " + license.AppName);
            Console.WriteLine("Version: {0}.{1}.{2}", license.MajorVersion, license.MinorVersion, license.BuildVersion);
            Console.WriteLine("Copyright: " + license.Copyright);
            Console.WriteLine("SystemID: " + license.SystemID);
            Console.WriteLine("IsValid: " + license.IsValid);
            Console.WriteLine("IsPermanent: " + license.IsPermanent);
            Console.WriteLine("IsTrial: " + license.IsTrial);
            Console.WriteLine("IsTemp: " + license.IsTemp);
            Console.WriteLine("IsWrongVersion: " + license.IsWrongVersion);
            Console.WriteLine("DaysLeft: " + license.DaysLeft);
            Console.WriteLine("Stored keys: '{0}' '{1}'", activationCode, licenseKey);

            if (args.Length == 2)
            {
                string errorMessage = String.Empty;
                bool activated = license.ActivateLocal(args[0], args[1], ref errorMessage);
                Console.WriteLine("ActivateLocal: {0} ({1})", activated, errorMessage);
            }
        }
    }
}
