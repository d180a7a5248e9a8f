/*
 * Orders strings by ordinal comparison that ignores case, for sorting with an IComparer.
 */
using System;
using System.Collections.Generic;

namespace com.torrolix.mobile.core
{

    public class CaseInsensitiveComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }

}
