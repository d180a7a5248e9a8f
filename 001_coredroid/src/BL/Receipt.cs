/*
 * Models a receipt as both a JSON object and a local SQLite row, linked to tags, content, store,
 * expense record, transfer and custom field values through relation attributes. Several properties
 * are computed: the formatted amount, the render and thumbnail URLs picked from RECEIPT content,
 * the human-readable purchase date and the customer-created flag. Tag edits go through AddTag and
 * RemoveTag, which keep Tags, TagGroups and the TagsToRemove queue in step and set IsChanged.
 * ReceiptList wraps a page of receipts, and ReceiptEntityComparer compares receipts by local and
 * server ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.core.DL;

namespace com.torrolix.mobile.core.BL
{
    public class Receipt : BusinessEntityBase, IRemoteObject, IStatusObject
    {
		private string _purchaseDateHuman;
		/// <summary>
		/// Tags and TagsToRemove start as empty lists so the tag methods can add to them; TagGroups
		/// stays null until first needed.
		/// </summary>
		public Receipt()
        {
			TagsToRemove = new List<TagToRemove>();
			Tags = new List<Tag>();
		}

		[IndexedAttribute, JsonProperty("id")]
		public string Id { get; set; }
		[JsonIgnore, ManyToMany(typeof(ReceiptTagIntermediate))]
		public List<Tag> Tags { get; set; }
		[JsonProperty("tagGroups"), Ignore]
		public List<TagGroup> TagGroups { get; set; }
		/// <summary>
		/// Amount with currency
		/// </summary>
		[JsonIgnore]
		public string AmountFormatted {
			get {
				// A null Amount is formatted as zero in the receipt's currency; the setter drops
				// any value.
				return Utilities.FormatCurrency(Amount ?? 0, Currency);
			}
			set {
			}
		}
		[JsonProperty("receiptMimeType")]
		public string ReceiptMimeType { get; set; }
		[JsonProperty("storeName")]
		public string StoreName { get; set; }
		[JsonProperty("location")]
		public string Location { get; set; }
		[JsonProperty("exchangeRate")]
		public double? ExchangeRate{ get; set;}
		[JsonProperty("receiptRenderUrl")]
		public string ReceiptRenderUrl {
			// Keeps the last RECEIPT entry's URL, so with two such entries the second wins, while
			// the thumbnail below takes the first; null when there is no content or no match.
			get {
				string url = null;
				if (Content != null) {
					foreach (Content content in Content) {
						if (content.Type == com.torrolix.mobile.core.BL.Content.AttachmentType.RECEIPT)
							url = content.Url;
					}
				}
				return url;
			}
			set {
			}
		}
		[JsonProperty("currency")]
		public string Currency{ get; set;}
		[JsonProperty("baseCurrency")]
		public string BaseCurrency{ get; set;}
		[JsonProperty("amount")]
		public double? Amount{ get; set;}
		[JsonProperty("tip")]
		public double? Tip{ get; set;}
		/// <summary>
		/// The store icon URL as client is now getting it.
		/// </summary>
		[JsonProperty("iconUrl")]
		public string StoreIconUrl{ get; set;}
		[JsonProperty("taxAmount")]
		public double? TaxAmount{ get; set;}
		[JsonProperty("dateCreated")]
		public DateTime? DateCreated{ get; set;}
		[JsonProperty("description")]
		public string Description{ get; set;}
		[JsonProperty("purchaseDate")]
		public DateTime? PurchaseDateTime{ get; set;}

		[JsonIgnore]
		public string PurchaseDateHuman{ 
			get{ 
				// A null purchase date reaches Convert.ToDateTime as a null object and becomes
				// DateTime.MinValue before conversion to local time and a time-ago text.
				return Utilities.GetTimeAgo(Utilities.ToLocalTime(Convert.ToDateTime(PurchaseDateTime)));
			}
			set{
				_purchaseDateHuman = value;
			}
		}
		[JsonProperty("type"), JsonConverter(typeof(StringEnumConverter))]
		public ReceiptType Type{ get; set;}
		[JsonIgnore, Ignore]
		public bool IsCustomerCreated {
			get { return Type == ReceiptType.CUSTOMER_CREATED; }
			// Setting false always yields STORE_CREATED, so any other type is overwritten.
			set { Type = value ? ReceiptType.CUSTOMER_CREATED : ReceiptType.STORE_CREATED; }
		}
		[JsonProperty("storeId")]
		public string StoreIdentifier { get; set; }
		[JsonIgnore]
		public string StoreFoursquareId { get; set; }
        [JsonProperty("comment")]
		public string Comment{ get; set;}
		[JsonProperty("thumbnailUrl")]
		public string ReceiptThumbnailUrl {
			get {
				string url = null;
				if (Content != null) {
					foreach (Content content in Content) {
						if (content.Type == com.torrolix.mobile.core.BL.Content.AttachmentType.RECEIPT) {
							url = content.ThumbnailUrl;
							break;
						}
					}
				}
				return url;
			}
			set{
			}
		}
		[JsonIgnore, Ignore]
		public string NewTagName{ get; set;}
		[JsonIgnore, Ignore]
		public string NewTagIds { get; set; }
		[JsonIgnore, Ignore]
		public string RemoveTagId { get; set; }

		[JsonProperty("content"), OneToMany]
		public List<Content> Content { get; set; }
		[JsonIgnore, OneToOne]
		public Store Store { get; set; }
		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }
		[JsonProperty("expenseRecord"), OneToOne]
		public ExpenseRecord ExpenseRecord { get; set; }

		[JsonProperty("status"), JsonConverter(typeof(StringEnumConverter))]
		public StatusType Status { get; set; }

		[JsonProperty("verificationNumber")]
		public string VerificationNumber { get; set; }

        [JsonIgnore, OneToMany]
		public List<TagToRemove> TagsToRemove { get; set; }
		[JsonProperty("transfer"), OneToOne]
		public ReceiptTransfer Transfer { get; set; }
        [JsonProperty("uploaded")]
        public bool Uploaded { get; set; }

        [JsonProperty("customFields"), OneToMany]
        public List<CustomFieldValue> CustomFieldValues { get; set; }

        [JsonProperty("action")]
        public string action {get;set;}

        /// <summary>
        /// Add tags by tag group id. Use this method so you keep tags in the tag group.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="tagGroupId"></param>
        public void AddTag(Tag tag, string tagGroupId)
        {
            // The receipt is flagged changed on every call, even when the tag is already present.
            IsChanged = true;
            // see if we already have this tag
            Tag existingTag = Tags.Find(t => t.Id == tag.Id);
            if (existingTag == null)
            {
                // we don't have this tag
                if (TagsToRemove != null)
                {
                    // Adding a tag cancels any pending removal of it, matched through a new
                    // TagToRemove carrying only the tag id.
                    TagsToRemove.Remove(new TagToRemove { TagId = tag.Id });
                }
                // A clone is stored so the receipt's copy can be flagged new without altering the
                // caller's tag; NotInBackend later lets RemoveTag drop it outright.
                Tag thisTag = tag.Clone();
                thisTag.IsChanged = true;
                thisTag.NotInBackend = true;
                Tags.Add(thisTag);

                // check if we have that tag group
                IList<TagGroup> tagGroups = null;
                if (TagGroups != null)
                {
                    // Only the first group with the given id receives the tag, and the method
                    // returns without creating another group.
                    tagGroups = TagGroups.Where(t => t.Id == tagGroupId).ToList();
                    // if we do, add the tag to the tag group
                    if (tagGroups.Count > 0)
                    {
                        tagGroups[0].IsChanged = true;
                        tagGroups[0].AddTag(thisTag);
                        return;
                    }
                }
                
                // no tag group exists, create a new one
                if (TagGroups == null)
                    TagGroups = new List<TagGroup>();
                TagGroup newTagGroup = new TagGroup();
                // Otherwise a group is built from the stored group's name, flags, status and
                // Identifier with tagGroupId as its id; the lookup must return a group, as its
                // fields are read directly.
                TagGroup tagGroupFromDatabase = SparaKvittotDatabase.GetTagGroupShallow(tagGroupId);
                newTagGroup.Name = tagGroupFromDatabase.Name;
                newTagGroup.IsDefault = tagGroupFromDatabase.IsDefault;
                newTagGroup.IsMultipleTagsAllowed = tagGroupFromDatabase.IsMultipleTagsAllowed;
                newTagGroup.Status = tagGroupFromDatabase.Status;
                newTagGroup.Identifier = tagGroupFromDatabase.Identifier;
                newTagGroup.Id = tagGroupId;
                newTagGroup.IsChanged = true;
                newTagGroup.AddTag(thisTag);

                TagGroups.Add(newTagGroup);
            }
            else
            {
                if (TagsToRemove != null)
                {
                    TagsToRemove.Remove(new TagToRemove { TagId = tag.Id });
                }
                // A tag already on the receipt is only re-flagged as changed once its pending
                // removal is cancelled.
                existingTag.IsChanged = true;
            }
        }

        public bool RemoveTag(Tag tag)
        {
            bool found = false;
            // Scans from the end and stops at the first tag with a matching Id; returns false when
            // none matches.
            for (int i = Tags.Count - 1; i >= 0; i--)
            {
                var t = Tags[i];
                // A tag flagged NotInBackend, as AddTag does for the tags it adds, is removed
                // outright from Tags and from its group.
                if (t.NotInBackend)
                {
                    if (t.Id == tag.Id)
                    {
                        Tags.RemoveAt(i);
                        RemoveTagFromGroup(tag);
                        found = true;
                        break;
                    }
                }
                else
                {
                    if (t.Id == tag.Id)
                    {
                        if (TagsToRemove == null)
                        {
                            TagsToRemove = new List<TagToRemove>();
                        }
                        // Any other tag stays in Tags but is queued for removal with this
                        // receipt's local Identifier, and the receipt is marked changed.
                        TagsToRemove.Add(new TagToRemove { TagId = tag.Id, ReceiptId = Identifier });
                        IsChanged = true;
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }

        // helper method

        protected void RemoveTagFromGroup(Tag tag)
        {
            // remove the tag from any tag groups
            bool tagRemoved = false;
            // Expects TagGroups to be non-null. The outer loop stops after the group in which the
            // tag was found; inside that group every tag with the same Id is removed.
            for (int i = TagGroups.Count - 1; i >= 0 && !tagRemoved; i--)
            {
                var tagGroup = TagGroups[i];
                for (int j = tagGroup.Tags.Count - 1; j >= 0; j--)
                {
                    var lTag = tagGroup.Tags[j];
                    if (tag.Id == lTag.Id)
                    {
                        tagGroup.Tags.RemoveAt(j);
                        tagRemoved = true;

                        // if there are no tags left in the tag group, remove it
                        if (tagGroup.Tags.Count == 0)
                        {
                            // An emptied group is dropped from TagGroups; break leaves the inner
                            // loop and the flag ends the outer one.
                            TagGroups.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        public bool TagIsToBeDeleted(string identifier)
        {
            // Expects TagsToRemove to be non-null, as the constructor sets it; the lookup relies
            // on TagToRemove's equality with only TagId filled.
            return TagsToRemove.Contains(new TagToRemove { TagId = identifier });
        }
    }

    /// <summary>
    /// Deserialization target for a page of receipts with search, total and new counts and the
    /// server's time.
    /// </summary>
    public class ReceiptList
    {
        [JsonProperty("receipts")]
        public List<Receipt> Receipts { get; set; }
        [JsonProperty("searchCount")]
        public int SearchCount { get; set; }
        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }
		[JsonProperty("newCount")]
		public int NewCount { get; set; }
        [JsonProperty("serverTime")]
        public DateTime ServerTime { get; set; }
    }

    public class ReceiptEntityComparer : IEqualityComparer<Receipt>
    {
        #region IEqualityComparer implementation

        public bool Equals(Receipt r1, Receipt r2)
        {
            // Two receipts are equal only when both the local Identifier and the server Id match;
            // e.g. two unsaved copies with Identifier 0 and the same Id are equal.
            return (r1.Identifier == r2.Identifier && string.Equals(r1.Id, r2.Id));
        }

        public int GetHashCode(Receipt r)
        {
            // Hashing only Identifier keeps equal receipts in the same bucket, since equality
            // requires matching Identifier.
            return r.Identifier.GetHashCode();
        }

        #endregion
    }
}
