/*
 * Fetches and updates notifications through RemoteParser and exposes the results in the
 * Notifications and Notification properties once the caller's Action runs. Incremental syncs send
 * only changedSince, while first loads send a page window plus sort and order parameters built by
 * the two private helpers. On failure the result property is nulled and Exception is set.
 */
using System;
using com.torrolix.mobile.core.DAL;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities = com.torrolix.mobile.core.Utilities;

namespace com.torrolix.mobile.core.SAL
{
	public class NotificationParser
	{
		public enum SortOrder
		{
			ASCENDING,
			DESCENDING
		}

		public enum SortParameter
		{
			CREATED
		}

		public NotificationList Notifications { get; set; } //only used as response
		public Notification Notification { get; set; } //only used as response

		public Exception Exception { get; set; }

		static NotificationParser ()
		{
		}

		public NotificationParser ()
		{
		}

		public void GetNotifications( DateTime lastUpdated, Action action )
		{
			// Default first load: the 20 newest notifications from offset 0, ordered by creation
			// time descending.
			GetNotifications( 20, 0, SortParameter.CREATED, SortOrder.DESCENDING, lastUpdated, action );
		}

		public void GetNotifications( int max, int offset, SortParameter sortParameter, SortOrder sortOrder, DateTime lastUpdate, Action action )
		{
			var parser = new RemoteParser <Notification, NotificationList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			// Paging and sorting are sent only when there is no previous sync time; an incremental
			// request sends no max or offset, so its size is not limited by this request.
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
			
			parser.GetObjects("notifications", parameters, ()=> {
				if(parser.Exception == null)
				{
					Notifications = parser.Objects;
					action.Invoke( );
				}else
				{
					// Exception is the only error detail kept here, and a later success does not
					// clear it.
					Notifications = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		public void UpdateNotification( Notification notification, Action action )
		{
			var parser = new RemoteParser <Notification, NotificationList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			var parameters = new Dictionary<string, string>();
			parser.UpdateObject("notifications", notification, ()=> {
				if(parser.Exception == null)
				{
					Notification = parser.Object;
					action.Invoke( );
				}else
				{
					Notification = null;
					Exception = parser.Exception;
					action.Invoke( );
				}
			});
		}

		private KeyValuePair<string, string> GetSortParameter( SortParameter sortParameter )
		{
			// CREATED is the only enum value, so the argument is not read and every request sorts
			// by creation time.
			return new KeyValuePair<string, string>( "sort", "created" );
		}

		private KeyValuePair<string, string> GetSortOrder( SortOrder sortOrder )
		{
			switch( sortOrder )
			{
			case SortOrder.ASCENDING:
				return new KeyValuePair<string, string>( "order", "asc" );
			case SortOrder.DESCENDING:
				return new KeyValuePair<string, string>( "order", "desc" );
			// Reached only by values outside the enum, which fall back to descending order.
			default:
				return new KeyValuePair<string, string>( "order", "desc" );
			}
		}
	}
}
