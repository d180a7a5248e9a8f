/*
 * Describes a file such as a receipt image or profile picture, holding both server URLs and a
 * local FilePath. The three integer foreign keys tie it to a receipt, person or receipt
 * verification in the local database and never travel in JSON. ShareUrl derives a watermarked
 * download address from Url.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using SQLiteNetExtensions.Attributes;
using Android.Graphics;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
	public class Content : BusinessEntityBase, IRemoteObject
	{
		public enum AttachmentType
		{
			RECEIPT,
			ATTACHMENT,
			PROFILE_IMAGE,
			COVER_IMAGE,
			RECEIPT_VERIFICATION
		};

		[JsonProperty("id")]
		[Indexed]
		public string Id { get; set; }

		[JsonProperty("originalId")]
		public string OriginalId { get; set; }
		
		[JsonProperty("ocrResultId")]
		public string OcrResultId { get; set; }

		[JsonProperty("ocrResult")]
		[OneToOne]
		public OCRResponse OcrResult { get; set; }

		[JsonProperty("fileName")]
		public string FileName { get; set; }

		[JsonIgnore]
		public string FilePath { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("url")]
		public string Url { get; set; }

		[JsonProperty("webReceiptUrl")]
		public string WebReceiptUrl { get; set; }

		[JsonProperty("contentType")]
		public string ContentType { get; set; }

		[JsonProperty("data")]
		public string Data { get; set; }

		[JsonProperty("isCustomerCreated")]
		public bool IsCustomerCreated { get; set; }

		[JsonProperty("delete")]
		public bool Delete { get; set; }

		/// <summary>
		/// StringEnumConverter reads and writes Type as its member name, such as RECEIPT, rather
		/// than as a number.
		/// </summary>
		[JsonProperty("type")]
		[JsonConverter(typeof(StringEnumConverter))]
		public AttachmentType Type { get; set; }

		[JsonProperty("thumbnailUrl")]
		public string ThumbnailUrl { get; set; }

		[ForeignKey(typeof(Receipt))]
		[JsonIgnore]
		public int ReceiptId { get; set; }

		[ForeignKey(typeof(Person))]
		[JsonIgnore]
		public int PersonId { get; set; }

		[ForeignKey(typeof(ReceiptVerification))]
		[JsonIgnore]
		public int ReceiptVerificationId { get; set; }

		/// <summary>
		/// Computed on each read; it is excluded from both the table and JSON.
		/// </summary>
		[JsonIgnore]
		[Ignore]
		public string ShareUrl
		{
			get
			{
				if (!string.IsNullOrEmpty(Url))
				{
					// Keeps only the part of Url before the first question mark and appends a
					// format chosen by ContentType. For example, files/7?sig=x becomes
					// files/7?format=pdf&watermark=true for application/pdf and ends in format=png
					// for any other type; an empty or null Url gives null.
					String postFix = Url.Split('?')[0];
					if (ContentType == "application/pdf")
					{
						postFix += "?format=pdf&watermark=true";
					}
					else
					{
						postFix += "?format=png&watermark=true";
					}

					return postFix;
				}
				return null;
			}
		}
	}
}
