/*
 * Builds and reads path segments of the form ordinal:name that pick one child among siblings
 * sharing a name. EncodeSegment escapes %, / and : so segments can be joined with '/' and split on
 * the first ':', and TryDecodeSegment reverses that. GetSameNameOrdinal and FindAbsoluteIndex
 * convert between a child's position in a sibling name list and its same-name ordinal, returning
 * -1 for bad input or no match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class StableHierarchyPath
    {
        public static string EncodeSegment(string objectName,int sameNameOrdinal)
        {
            if(objectName==null) throw new ArgumentNullException(nameof(objectName));
            if(sameNameOrdinal<0) throw new ArgumentOutOfRangeException(nameof(sameNameOrdinal));
            // % is escaped first so the escapes added next are not escaped again; a second sibling
            // named a/b becomes 1:a%2Fb.
            string escaped=objectName.Replace("%","%25").Replace("/","%2F").Replace(":","%3A");
            return sameNameOrdinal.ToString(CultureInfo.InvariantCulture)+":"+escaped;
        }

        public static bool TryDecodeSegment(string segment,out string objectName,out int sameNameOrdinal)
        {
            objectName=null; sameNameOrdinal=0; if(string.IsNullOrEmpty(segment)) return false;
            int separator=segment.IndexOf(':');
            // NumberStyles.None allows only digits, so a sign, spaces or an empty ordinal fail.
            if(separator<=0||!int.TryParse(segment.Substring(0,separator),NumberStyles.None,CultureInfo.InvariantCulture,out sameNameOrdinal)||sameNameOrdinal<0) return false;
            string escaped=segment.Substring(separator+1);
            // %25 is undone last, so the name %3A, encoded as %253A, decodes back to %3A rather
            // than to a colon.
            objectName=escaped.Replace("%3A",":").Replace("%2F","/").Replace("%25","%");
            return objectName.Length>0;
        }

        public static int GetSameNameOrdinal(IList<string> siblingNames,int absoluteIndex)
        {
            if(siblingNames==null||absoluteIndex<0||absoluteIndex>=siblingNames.Count) return -1;
            string name=siblingNames[absoluteIndex]; int ordinal=0;
            // Names Door, Wall, Door at index 2 give ordinal 1.
            for(int index=0;index<absoluteIndex;index++) if(string.Equals(siblingNames[index],name,StringComparison.Ordinal)) ordinal++;
            return ordinal;
        }

        public static int FindAbsoluteIndex(IList<string> siblingNames,string objectName,int sameNameOrdinal)
        {
            if(siblingNames==null||string.IsNullOrEmpty(objectName)||sameNameOrdinal<0) return -1;
            int seen=0;
            for(int index=0;index<siblingNames.Count;index++)
            {
                if(!string.Equals(siblingNames[index],objectName,StringComparison.Ordinal)) continue;
                // On the list Door, Wall, Door, looking up Door with ordinal 1 returns index 2.
                if(seen==sameNameOrdinal) return index; seen++;
            }
            return -1;
        }
    }
}
