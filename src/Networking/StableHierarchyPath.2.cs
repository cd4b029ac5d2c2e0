/*
 * Builds and reads "ordinal:name" path segments that pick out one child among its siblings,
 * escaping the name so it never contains a raw separator. GetSameNameOrdinal turns a sibling
 * position into an ordinal before encoding. FindAbsoluteIndex turns a decoded name and ordinal
 * back into a position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Parent-relative scene object identity.  The ordinal disambiguates
    /// repeated sibling names, while both path separators are encoded so that
    /// arbitrary Unity object names cannot masquerade as separators.
    /// </summary>
    internal static class StableHierarchyPath
    {
        public static string EncodeSegment(string objectName, int sameNameOrdinal)
        {
            if (objectName == null)
                throw new ArgumentNullException(nameof(objectName));
            if (sameNameOrdinal < 0)
                throw new ArgumentOutOfRangeException(nameof(sameNameOrdinal));

            // '%' is escaped first so that escapes already in the name survive. For example,
            // "a/b:c%" with ordinal 2 becomes "2:a%2Fb%3Ac%25".
            string escaped = objectName.Replace("%", "%25")
                .Replace("/", "%2F")
                .Replace(":", "%3A");
            return sameNameOrdinal.ToString(CultureInfo.InvariantCulture) + ":" + escaped;
        }

        public static bool TryDecodeSegment(
            string segment, out string objectName, out int sameNameOrdinal)
        {
            objectName = null;
            sameNameOrdinal = 0;
            if (string.IsNullOrEmpty(segment))
                return false;

            // The first ':' is always the separator because colons in the name are escaped.
            // NumberStyles.None rejects signs and whitespace in the ordinal.
            int separator = segment.IndexOf(':');
            if (separator <= 0 || !int.TryParse(
                    segment.Substring(0, separator), NumberStyles.None,
                    CultureInfo.InvariantCulture, out sameNameOrdinal) || sameNameOrdinal < 0)
                return false;

            string encoded = segment.Substring(separator + 1);
            // The replacements run in reverse order with "%25" last, so "%253A" decodes to "%3A"
            // rather than ":".
            objectName = encoded.Replace("%3A", ":")
                .Replace("%2F", "/")
                .Replace("%25", "%");
            return objectName.Length > 0;
        }

        public static int GetSameNameOrdinal(IList<string> siblingNames, int absoluteIndex)
        {
            if (siblingNames == null || absoluteIndex < 0 || absoluteIndex >= siblingNames.Count)
                return -1;

            string name = siblingNames[absoluteIndex];
            int ordinal = 0;
            // Counts earlier siblings whose names match exactly by ordinal comparison. For
            // ["A","B","A"] at index 2 the result is 1.
            for (int index = 0; index < absoluteIndex; ++index)
            {
                if (string.Equals(siblingNames[index], name, StringComparison.Ordinal))
                    ++ordinal;
            }
            return ordinal;
        }

        public static int FindAbsoluteIndex(
            IList<string> siblingNames, string objectName, int sameNameOrdinal)
        {
            if (siblingNames == null || string.IsNullOrEmpty(objectName) || sameNameOrdinal < 0)
                return -1;

            // Inverse of GetSameNameOrdinal: ("A", 1) in ["A","B","A"] skips the first "A" and
            // returns 2. It returns -1 when there are too few matches.
            int matches = 0;
            for (int index = 0; index < siblingNames.Count; ++index)
            {
                if (!string.Equals(siblingNames[index], objectName, StringComparison.Ordinal))
                    continue;
                if (matches == sameNameOrdinal)
                    return index;
                ++matches;
            }
            return -1;
        }
    }
}
