using System.Text;

namespace VelvoniaUtilities
{
    internal static class Crc16
    {
        /// <summary>
        /// Returns the CRC-16 (reflected polynomial 0xA001, initial value 0) of the string's
        /// UTF-8 bytes.
        /// </summary>
        internal static ushort ChecksumFromString(string text)
        {
            ushort crc = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)(((crc & 1) != 0) ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }
    }
}
