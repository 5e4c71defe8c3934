using System;
using System.Collections;

namespace DRASANEX.nantToVSTools
{
    /// <summary>
    /// Sorts path strings case-insensitively so that the files of one folder and its sub-folders sort together.
    /// </summary>
    public class FilenameSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            // the separator sorts before any other character
            string left = ((string)x).Replace('/', '\\').ToLower().Replace('\\', '\u0001');
            string right = ((string)y).Replace('/', '\\').ToLower().Replace('\\', '\u0001');
            return String.CompareOrdinal(left, right);
        }
    }
}
