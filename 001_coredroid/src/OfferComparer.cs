/*
 * Orders offers newest first: Compare returns -1 when the first offer's DateCreated is later, 1
 * when earlier, 0 when equal.
 */
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core
{
    public class OfferComparer : Comparer<Offer>
    {
        public override int Compare(Offer offer1, Offer offer2)
        {
            if (offer1.DateCreated > offer2.DateCreated)
            {
                return -1;
            }
            else if (offer1.DateCreated < offer2.DateCreated)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
