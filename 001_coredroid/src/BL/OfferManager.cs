/*
 * Reads and updates offers through DataManager, keeps the person's OfferCount in step with offers
 * marked DELETED, and redeems coupons through OfferParser. OfferManagerFactory.GetManager hands
 * out one shared OfferManagerImpl that forwards each call to the static OfferManager. Offers are
 * saved before the person is read, so a null person only skips the count change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
	static class OfferManager
	{
		public static IList<Offer> GetOffers ()
		{
			return DataManager.GetOffers ().ToList ();
		}

		public static IList<Offer> GetOffers (int offset, int max)
		{
			return DataManager.GetOffers (offset, max).ToList ();
		}

		public static int GetOfferCount ()
		{
			return DataManager.GetOfferCount ();
		}

		/// <summary>
		/// Saves one offer and lowers OfferCount by one if it is DELETED; no upload lock is taken
		/// and a NONE status is kept.
		/// </summary>
		public static void UpdateOffer (Offer offer)
		{
			offer.IsChanged = true;
			DataManager.SaveOffer (offer);
			if (offer.Status == StatusType.DELETED) {
				Person person = PersonManager.GetPerson ();
				if (person != null) {
					person.OfferCount--;
					PersonManager.UpdatePerson (person, false, false, true, true);
				}
			}
		}

		/// <summary>
		/// Example: offers with statuses NONE, DELETED and NORMAL give deletedCount 1, and the
		/// first offer is stored as NORMAL. An empty list still reads the person and calls
		/// UpdatePerson with an unchanged count.
		/// </summary>
		public static void UpdateOffers (List<Offer> offers)
		{
			int deletedCount = 0;
			foreach (var offer in offers) {
				// Locks each offer's Identifier for UploadType.Offers before it is changed or
				// saved.
				UploadManagerFactory.GetManager().Lock(offer.Identifier, UploadType.Offers);
				offer.IsChanged = true;
				if (offer.Status == StatusType.NONE) {
					offer.Status = StatusType.NORMAL;
				}
				if (offer.Status == StatusType.DELETED) {
					deletedCount++;
				}
			}
			DataManager.SaveOffers (offers);
			Person person = PersonManager.GetPerson ();
			if (person != null) {
				person.OfferCount -= deletedCount;
				PersonManager.UpdatePerson (person, false, false, true, true);
			}
		}

		public static Offer GetOffer (int id)
		{
			return DataManager.GetOffer (id);
		}

		public static Offer GetOffer (string id)
		{
			return DataManager.GetOffer (id);
		}

		/// <summary>
		/// A new OfferParser is made on each call, and its Response is passed back to the caller
		/// unchanged.
		/// </summary>
		public static async Task<Response> RedeemCoupon (string couponId)
		{
			OfferParser parser = new OfferParser ();
			return await parser.RedeemCoupon (couponId);
		}
	}

	class OfferManagerImpl : IOfferManager
	{
		public IList<Offer> GetOffers ()
		{
			return OfferManager.GetOffers();
		}

		public IList<Offer> GetOffers (int offset, int max)
		{
			return OfferManager.GetOffers(offset, max);
		}

		public int GetOfferCount ()
		{
			return OfferManager.GetOfferCount ();
		}

		public void UpdateOffer (Offer offer)
		{
			OfferManager.UpdateOffer (offer);
		}

		public void UpdateOffers (List<Offer> offers)
		{
			OfferManager.UpdateOffers (offers);
		}

		public Offer GetOffer (int id)
		{
			return OfferManager.GetOffer (id);
		}

		public Offer GetOffer (string id)
		{
			return OfferManager.GetOffer (id);
		}

		public async Task<Response> RedeemCoupon (string couponId)
		{
			return await OfferManager.RedeemCoupon (couponId);
		}
	}

	class OfferManagerImplMock : IOfferManager
	{
		public IList<Offer> GetOffers ()
		{
			throw new NotImplementedException ();
		}

		public IList<Offer> GetOffers (int offset, int max)
		{
			throw new NotImplementedException ();
		}

		public int GetOfferCount ()
		{
			throw new NotImplementedException ();
		}

		public void UpdateOffer (Offer offer)
		{
			throw new NotImplementedException ();
		}

		public void UpdateOffers (List<Offer> offers)
		{
			throw new NotImplementedException ();
		}

		public Offer GetOffer (int id)
		{
			throw new NotImplementedException ();
		}

		public Offer GetOffer (string id)
		{
			throw new NotImplementedException ();
		}

		/// <summary>
		/// Because the method is async, the NotImplementedException ends up in the returned Task
		/// and is raised when the Task is awaited.
		/// </summary>
		public async Task<Response> RedeemCoupon (string couponId)
		{
			throw new NotImplementedException ();
		}
	}

	class OfferManagerFactory
	{
		/// <summary>
		/// Set once by the static constructor, so every GetManager call returns the same
		/// OfferManagerImpl.
		/// </summary>
		private static IOfferManager _manager;

		//Constructor
		static OfferManagerFactory ()
		{
			_manager = new OfferManagerImpl ();
		}

		public static IOfferManager GetManager ()
		{
			return _manager;
		}
	}
}
