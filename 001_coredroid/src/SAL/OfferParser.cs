/*
 * Fetches, updates and redeems offers, exposing callback results in the Offers and Offer
 * properties once the caller's Action runs. A sync with a last-update time sends only
 * changedSince; a first load instead sends max, offset, sort and order, the last two mapped from
 * the enums by the private helpers. On failure the result property is nulled and Exception is set,
 * while coupon redemption is awaited and returns the server's Response directly.
 */
using System;
using com.torrolix.mobile.core.DAL;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities = com.torrolix.mobile.core.Utilities;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.SAL
{
	public class OfferParser
	{
		public enum SortOrder
		{
			ASCENDING,
			DESCENDING
		}

		public enum SortParameter
		{
			CREATED,
			NAME,
			VALIDTO,
			VALIDFROM,
			LASTUPDATED
		}
		public OfferList Offers { get; set; } //only used as response
		public Offer Offer { get; set; } //only used as response

		public Exception Exception { get; set; }

		static OfferParser ()
		{
		}

		public OfferParser ()
		{
		}

		public void GetOffers( DateTime lastUpdated, Action action )
		{
			// Default first load: the 20 newest offers from offset 0, ordered by creation time
			// descending.
			GetOffers( 20, 0, SortParameter.CREATED, SortOrder.DESCENDING, lastUpdated, action );
		}

		public void GetOffers( int max, int offset, SortParameter sortParameter, SortOrder sortOrder, DateTime lastUpdate, Action action )
		{
			var parser = new RemoteParser <Offer, OfferList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			// Paging and sorting are sent only when there is no previous sync time; an incremental
			// request carries just changedSince.
			if( lastUpdate != DateTime.MinValue )
				parameters.Add( "changedSince", DateTime.SpecifyKind( lastUpdate, DateTimeKind.Utc ).ToString( "yyyy'-'MM'-'ddTHH':'mm':'ssZ" ) ); //This is the only ToString that gets correct dates without special client care
			else
			{
				parameters.Add( "max", max.ToString() );
				parameters.Add( "offset", offset.ToString() );
				
				KeyValuePair<string, string> sortParam = GetSortParameter( sortParameter );
				KeyValuePair<string, string> sortOrd = GetSortOrder( sortOrder );
				
				parameters.Add( sortParam.Key, sortParam.Value );
				parameters.Add( sortOrd.Key, sortOrd.Value );
			}
			
			parser.GetObjects("offers", parameters, ()=> {
				if(parser.Exception == null)
				{
					Offers = parser.Objects;
					action.Invoke( );
				}else
				{
					// Exception is the only error detail kept here, and a later success does not
					// clear it.
					Offers = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		public void UpdateOffer( Offer offer, Action action )
		{
			var parser = new RemoteParser <Offer, OfferList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			var parameters = new Dictionary<string, string>();
			// The server's copy replaces Offer on success.
			parser.UpdateObject("offers", offer, ()=> {
				if(parser.Exception == null)
				{
					Offer = parser.Object;
					action.Invoke( );
				}else
				{
					Offer = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});

		}

		/// <summary>
		/// Redeems a coupon.
		/// POST couponId to redeem on http://host/api/json/offers/redeemCoupon
		/// </summary>
		/// <returns>The coupon.</returns>
		/// <param name="couponId">Coupon identifier.</param>
		public async Task<Response> RedeemCoupon( string couponId )
		{
			// There is no try/catch, so a failed request surfaces when the caller awaits;
			// otherwise the Response from the POST is returned as is.
			var parameters = new Dictionary<string, string>();
			parameters.Add( "couponId", couponId );
			var t = Helpers.DoPost("offers/redeemCoupon", parameters);
			await t;
			return t.Result;
		}


		private KeyValuePair<string, string> GetSortParameter( SortParameter sortParameter )
		{
			// Maps each enum value to the server's field name, for example VALIDTO becomes
			// sort=validTo; values outside the enum fall back to created.
			switch( sortParameter )
			{
			case SortParameter.CREATED:
				return new KeyValuePair<string, string>( "sort", "created" );
			case SortParameter.NAME:
				return new KeyValuePair<string, string>( "sort", "name" );
			case SortParameter.VALIDTO:
				return new KeyValuePair<string, string>( "sort", "validTo" );
			case SortParameter.VALIDFROM:
				return new KeyValuePair<string, string>( "sort", "validFrom" );
			case SortParameter.LASTUPDATED:
				return new KeyValuePair<string, string>( "sort", "lastUpdated" );
			default:
				return new KeyValuePair<string, string>( "sort", "created" );
			}
		}

		private KeyValuePair<string, string> GetSortOrder( SortOrder sortOrder )
		{
			// ASCENDING maps to asc and anything else to desc.
			switch( sortOrder )
			{
			case SortOrder.ASCENDING:
				return new KeyValuePair<string, string>( "order", "asc" );
			case SortOrder.DESCENDING:
				return new KeyValuePair<string, string>( "order", "desc" );
			default:
				return new KeyValuePair<string, string>( "order", "desc" );
			}
		}
	}
}
