/*
 * Reads the classType value of a notification, a fully qualified class name string, and maps it
 * onto Notification.NotificationType. It only reads and never writes.
 */
using System;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.BL
{
	public class NotificationClassTypeJsonConverter : JsonConverter
	{
		const string RECEIPT_NOTIFICATION = "com.torrolix.notification.ReceiptNotification";
		const string EXPENSE_NOTIFICATION = "com.torrolix.notification.ExpenseNotification";

		public override bool CanConvert(Type objectType)
		{
			return true;
		}

		public override bool CanRead {
			get {
				return true;
			}
		}

		public override bool CanWrite {
			get {
				// With CanWrite false, Newtonsoft does not call WriteJson and serializes the value
				// with its default handling instead.
				return false;
			}
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			// string.Equals(object) is false for a null or non-string token, so those fall through
			// to UNKNOWN like any unrecognised name.
			if (RECEIPT_NOTIFICATION.Equals(reader.Value))
			{
				return Notification.NotificationType.RECEIPT;
			}
			else if(EXPENSE_NOTIFICATION.Equals(reader.Value))
			{
				return Notification.NotificationType.EXPENSE;
			}
			return Notification.NotificationType.UNKNOWN;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotImplementedException();
		}
	}
}
