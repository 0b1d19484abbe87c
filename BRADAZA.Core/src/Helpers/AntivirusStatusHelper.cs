/*
 * Reads the antivirus products registered in the Windows Security Center WMI namespace and returns
 * one dto per product with its display name, an enabled flag and a signature up-to-date flag.
 * ParseToProviderStatus splits each product's packed ProductState number into bytes, and the flag
 * enums name the bits tested within them.
 */
using BRADAZA.Core.Dtos;
using System;
using System.Collections.Generic;
using System.Management;

namespace BRADAZA.Core.Helpers
{
    class AntivirusStatusHelper
    {
        public static List<AntivirusInfoDto> GetAntivirusStatus()
        {
            var result = new List<AntivirusInfoDto>();
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "root\\SecurityCenter2",
                    "SELECT * FROM AntivirusProduct");
            using ManagementObjectCollection products = searcher.Get();

            foreach (ManagementObject queryObj in products)
            {
                // The unboxing cast needs ProductState to hold a uint; a null or any other boxed
                // type throws and ends the whole query.
                var providerInfo = ParseToProviderStatus((uint)queryObj.Properties["ProductState"].Value);

                var avInfo = new AntivirusInfoDto();
                avInfo.Name = queryObj.Properties["displayName"].Value.ToString();
                avInfo.Enabled = (providerInfo.AVStatus & AVStatusFlags.Enabled) == AVStatusFlags.Enabled;
                // UpToDate is 0 and so cannot be tested with a mask; the product counts as current
                // whenever the 0x10 bit of the low byte is clear.
                avInfo.UpToDate = (providerInfo.SignatureStatus & SignatureStatusFlags.OutOfDate) != SignatureStatusFlags.OutOfDate;
                result.Add(avInfo);
            }

            return result;
        }

        public static ProviderStatus ParseToProviderStatus(uint val)
        {
            // Bytes are taken from low to high: for 0x061000 the low byte 0x00 gives UpToDate, the
            // second byte 0x10 gives Enabled, and the third byte 0x06 gives AUTOUPDATE_SETTINGS |
            // ANTIVIRUS.
            return new ProviderStatus
            {
                SignatureStatus = (SignatureStatusFlags)(val & 0xFF),
                AVStatus = (AVStatusFlags)((val >> 8) & 0xFF),
                SecurityProvider = (ProviderFlags)((val >> 16) & 0xFF),
                unused = (byte)((val >> 24) & 0xFF)
            };
        }

        public struct ProviderStatus
        {
            public SignatureStatusFlags SignatureStatus;

            public AVStatusFlags AVStatus;

            public ProviderFlags SecurityProvider;

            public byte unused;
        }

        [Flags]
        public enum SignatureStatusFlags : byte
        {
            UpToDate = 0x00,
            OutOfDate = 0x10,
        }

        [Flags]
        public enum AVStatusFlags : byte
        {
            Unknown = 0x01,
            Enabled = 0x10,
        }

        [Flags]
        public enum ProviderFlags : byte
        {
            NONE = 0,
            FIREWALL = 1,
            AUTOUPDATE_SETTINGS = 2,
            ANTIVIRUS = 4,
            ANTISPYWARE = 8,
            INTERNET_SETTINGS = 16,
            USER_ACCOUNT_CONTROL = 32,
            SERVICE = 64
        }
    }
}
