/*
 * Static facade over the local DataManager store and the PersonParser network calls, covering the
 * person, organizations, employees, accounting numbers, feeds, tags, phone verification and
 * account deletion. Synchronous methods read or write local data; async methods create a fresh
 * PersonParser per call and pass its result straight through. Tag writes also lock the tag in the
 * upload manager from UploadManagerFactory, and updates take that lock before touching the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
	static class PersonManager
	{
		#region Person methods

		public static Person GetPerson()
		{
			Person p = DataManager.GetPerson();
			return p;
		}

		public static void UpdatePerson(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true)
		{
			// Flagging the person as changed before saving marks it for upload; the boolean
			// options are passed unchanged to DataManager.SavePerson.
			person.IsChanged = true;
			DataManager.SavePerson(person, clearImages, saveDevices, saveContent, saveOrganizations);
		}

		#endregion

		#region Organization methods

		public static IList<Organization> GetOrganizations()
		{
			var list = DataManager.GetOrganizations();
			// Copies the store's sequence into a list so callers get an IList.
			return list.ToList();
		}

		public static Organization GetOrganization(string id)
		{
			return DataManager.GetOrganization(id);
		}

		public static Organization GetOrganization(int id)
		{
			return DataManager.GetOrganization(id);
		}

		/// <summary>
		/// Get employee.
		/// </summary>
		/// <returns>The employee.</returns>
		/// <param name="organizationId">Organization identifier.</param>
		public static Employee GetEmployee(string organizationId)
		{
			var employee = DataManager.GetEmployee(organizationId);
			return employee;
		}

		#endregion

		#region AccountingNumber methods

		public static AccountingNumber GetAccountingNumber(string id)
		{
			return DataManager.GetAccountingNumber(id);
		}

		public static AccountingNumber GetAccountingNumber(int id)
		{
			return DataManager.GetAccountingNumber(id);
		}

		#endregion

		#region Feeds methods

		public static async Task<IList<Feed>> GetFeeds(string organizationId)
		{
			// Each call builds its own parser, so no parser state is shared between requests.
			PersonParser parser = new PersonParser();
			var list = await parser.GetFeeds(organizationId);
			return list;
		}

		public static async Task<IList<FeedItem>> GetPersonalFeedItems()
		{
			PersonParser parser = new PersonParser();
			var list = await parser.GetPersonalFeedItems();
			return list;
		}

		#endregion

		#region Tags methods

		public static IList<TagGroup> GetTagGroups()
		{
			var list = DataManager.GetTagGroups();
			return list.ToList();
		}

		public static IList<TagGroup> FindTags(string freeText)
		{
			var list = DataManager.FindTags(freeText);
			return list.ToList();
		}

		public static int AddTag(Tag tag)
		{
			// Make lock before adding tag to receipt and save
			tag.IsChanged = true;
			// New tags always start changed and NORMAL, whatever status the caller set.
			tag.Status = StatusType.NORMAL;
		    int tagId = DataManager.SaveTag(tag);
			// The lock is taken after saving because it is keyed by the id that SaveTag returns.
			UploadManagerFactory.GetManager().Lock(tagId, UploadType.Tags);
			return tagId;
		}

		public static void UpdateTag(Tag tag)
		{
			// we must have a lock before changing object to prevent concurrency problems
			UploadManagerFactory.GetManager().Lock(tag.Identifier, UploadType.Tags);
			tag.IsChanged = true;
			DataManager.SaveTag(tag);
		}

		public static void UpdateTags(List<Tag> tags)
		{
			foreach (var tag in tags) {
				// we must have a lock before changing object to prevent concurrency problems
				UploadManagerFactory.GetManager().Lock(tag.Identifier, UploadType.Tags);
				tag.IsChanged = true;
                // Tags without a status are promoted to NORMAL; any other status is kept.
                if (tag.Status == StatusType.NONE)
                {
                    tag.Status = StatusType.NORMAL;
                }
			}
			// All tags are saved in one call, only after every one of them has been locked.
			DataManager.SaveTags(tags);
		}

		#endregion

		public static async Task<bool> SetPhoneNumber(string phoneNumber, string region)
		{
			PersonParser parser = new PersonParser();
			var ok = await parser.SetPhoneNumber(phoneNumber, region);
			return ok;
		}

		public static async Task<string> ConfirmPhoneNumber(string verificationCode)
		{
			PersonParser parser = new PersonParser();
			string phoneNumber = await parser.ConfirmPhoneNumber(verificationCode);
			return phoneNumber;
		}

		public static IList<Destination> GetDestinations(string organizationId)
		{
			var destinations = DataManager.GetDestinations(organizationId);

			// A null result from the store is passed on as null, not as an empty list.
			if (destinations != null)
				return destinations.ToList();
			else
				return null;
		}

		public static async Task<bool> DeleteAccount()
		{
			PersonParser parser = new PersonParser();
			var result = await parser.DeleteAccount();

			return result;
		}

		public static OptionalServicesLicenses GetOptionalServicesLicenses()
		{
			return DataManager.GetOptionalServicesLicenses();
		}
    }
}
