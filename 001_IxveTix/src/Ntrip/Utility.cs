/*
 * String extensions for the NTRIP code: ASCII Base64 text and an XOR checksum.
 */
using System;
using System.Linq;
using System.Text;

namespace Ntrip
{
   public static class Utility
    {
        public static string ToBase64String(this string s)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(s));
        }
        /// <summary>
        /// XORs every char code, e.g. "AB" gives 0x41^0x42 = "03"; empty input gives "00".
        /// </summary>
        public static string CalcultateCheckSum(this string stringToCheck)
        {
            int xorValue = 0;
            foreach (char c in stringToCheck.ToArray())
            {
                xorValue ^= Convert.ToInt32(c);
            }
            return String.Format("{0:X2}", xorValue);
        }
    }
}
