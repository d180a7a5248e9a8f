/*
 * Lists, pages, counts and updates offers, looked up by int or string id, and asynchronously
 * redeems a coupon by its id, returning a Response.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface IOfferManager
    {
        IList<Offer> GetOffers();
        IList<Offer> GetOffers(int offset, int max);
        Offer GetOffer(int id);
        Offer GetOffer(string id);
        int GetOfferCount();
        void UpdateOffer(Offer offer);
        void UpdateOffers(List<Offer> offers);
        Task<Response> RedeemCoupon(string couponId);
    }
}
