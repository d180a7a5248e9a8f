/*
 * Adapts the static PersonManager to the IPersonManager interface, so callers can hold a manager
 * object instead of calling static members. Each method passes its arguments unchanged to the
 * PersonManager member of the same name and returns what that member returns. The class keeps no
 * state of its own. The asynchronous methods await the PersonManager task, while DeleteAccount
 * hands back the task itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    class PersonManagerImpl : IPersonManager
    {
        public PersonManagerImpl()
        {
        }

        public Person GetPerson()
        {
            return PersonManager.GetPerson();
        }

        /// <summary>
        /// All four flags default to true and are forwarded as given, so a caller that passes only
        /// a person gets every flag set.
        /// </summary>
        public void UpdatePerson(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true)
        {
            PersonManager.UpdatePerson(person, clearImages, saveDevices, saveContent, saveOrganizations);
        }

        public IList<Organization> GetOrganizations()
        {
            return PersonManager.GetOrganizations();
        }

        /// <summary>
        /// Organizations can be looked up by a string id or an int id; each overload forwards to
        /// the PersonManager overload with the same parameter type.
        /// </summary>
        public Organization GetOrganization(string id)
        {
            return PersonManager.GetOrganization(id);
        }

        public Organization GetOrganization(int id)
        {
            return PersonManager.GetOrganization(id);
        }

        public Employee GetEmployee(string organizationId)
        {
            return PersonManager.GetEmployee(organizationId);
        }

        public AccountingNumber GetAccountingNumber(string id)
        {
            return PersonManager.GetAccountingNumber(id);
        }

        public AccountingNumber GetAccountingNumber(int id)
        {
            return PersonManager.GetAccountingNumber(id);
        }

        /// <summary>
        /// Awaiting here means a faulted PersonManager task rethrows its exception to whoever
        /// awaits this method.
        /// </summary>
        public async Task<IList<Feed>> GetFeeds(string organizationId)
        {
            return await PersonManager.GetFeeds(organizationId);
        }

        public async Task<IList<FeedItem>> GetPersonalFeedItems()
        {
            return await PersonManager.GetPersonalFeedItems();
        }

        public IList<TagGroup> GetTagGroups()
        {
            return PersonManager.GetTagGroups();
        }

        public IList<TagGroup> FindTags(string freeText)
        {
            return PersonManager.FindTags(freeText);
        }

        public int AddTag(Tag tag)
        {
            return PersonManager.AddTag(tag);
        }

        public void UpdateTag(Tag tag)
        {
            PersonManager.UpdateTag(tag);
        }

        public void UpdateTags(List<Tag> tags)
        {
            PersonManager.UpdateTags(tags);
        }

        public async Task<bool> SetPhoneNumber(string phoneNumber, string region)
        {
            return await PersonManager.SetPhoneNumber(phoneNumber, region);
        }

        public async Task<string> ConfirmPhoneNumber(string verificationCode)
        {
            return await PersonManager.ConfirmPhoneNumber(verificationCode);
        }

        public IList<Destination> GetDestinations(string organizationId)
        {
            return PersonManager.GetDestinations(organizationId);
        }

        /// <summary>
        /// Not marked async: the PersonManager task is returned as it is, so an exception thrown
        /// before that task exists reaches the caller at the call rather than when the task is
        /// awaited.
        /// </summary>
        public System.Threading.Tasks.Task<bool> DeleteAccount()
        {
            return PersonManager.DeleteAccount(); 
        }

        public OptionalServicesLicenses GetOptionalServicesLicenses()
        {
            return PersonManager.GetOptionalServicesLicenses();
        }
    }
}
