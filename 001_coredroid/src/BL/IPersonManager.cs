/*
 * Declares the operations on the person and the data tied to them: organizations, accounting
 * numbers, tags and tag groups, destinations, employee settings and optional service licenses.
 * Feeds, phone number setup and confirmation, and account deletion run asynchronously.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface IPersonManager
    {
        Person GetPerson();
        /// <summary>
        /// All four flags default to true, so a call that passes only the person does every step;
        /// pass false to skip any of them.
        /// </summary>
        void UpdatePerson(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true);
        IList<Organization> GetOrganizations();
        Organization GetOrganization(string id);
        Organization GetOrganization(int id);
        AccountingNumber GetAccountingNumber(string id);
        AccountingNumber GetAccountingNumber(int id);
        Task<IList<Feed>> GetFeeds(string organizationId);
        Task<IList<FeedItem>> GetPersonalFeedItems();
        IList<TagGroup> GetTagGroups();
        IList<TagGroup> FindTags(string freeText);
        int AddTag(Tag tag);
        void UpdateTag(Tag tag);
        void UpdateTags(List<Tag> tags);
        Task<bool> SetPhoneNumber(string phoneNumber, string region);
        Task<string> ConfirmPhoneNumber(string verificationCode);
        IList<Destination> GetDestinations(string organizationId);
        Employee GetEmployee(string organizationId);
        Task<bool> DeleteAccount();
        OptionalServicesLicenses GetOptionalServicesLicenses();
    }
}
