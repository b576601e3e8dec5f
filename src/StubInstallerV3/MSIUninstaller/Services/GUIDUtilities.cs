/*
 * Converts a braced GUID string into the packed 32-character form by reversing runs of characters.
 */
using System;

namespace StubInstallerV3.MSIUninstaller.Services
{
    public class GUIDUtilities
    {
        public static string ReverseString(string szGUID)
        {
            char[] array = szGUID.ToCharArray();
            Array.Reverse(array);
            return new string(array);
        }

        /// <summary>
        /// Expects the 38-character braced form, and the offsets skip the brace and hyphens, so
        /// input under 37 characters throws. The first three groups are reversed whole and the last
        /// two in two-character pairs, so {12345678-ABCD-EF01-2345-6789ABCDEF01} becomes
        /// 87654321DCBA10FE32547698BADCFE10.
        /// </summary>
        public static string CompressGUID(string szStandardGUID)
        {
            return ReverseString(szStandardGUID.Substring(1, 8)) + ReverseString(szStandardGUID.Substring(10, 4)) + ReverseString(szStandardGUID.Substring(15, 4)) + ReverseString(szStandardGUID.Substring(20, 2)) + ReverseString(szStandardGUID.Substring(22, 2)) + ReverseString(szStandardGUID.Substring(25, 2)) + ReverseString(szStandardGUID.Substring(27, 2)) + ReverseString(szStandardGUID.Substring(29, 2)) + ReverseString(szStandardGUID.Substring(31, 2)) + ReverseString(szStandardGUID.Substring(33, 2)) + ReverseString(szStandardGUID.Substring(35, 2));
        }
    }
}
