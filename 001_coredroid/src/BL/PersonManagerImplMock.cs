/*
 * Implements IPersonManager with fixed in-memory values and makes no calls to PersonManager. Only
 * GetPerson and GetOrganizations return data; every other member throws NotImplementedException.
 * PersonManagerFactory builds PersonManagerImpl, not this class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    class PersonManagerImplMock : IPersonManager
    {
        public PersonManagerImplMock()
        {
        }

        public Person GetPerson()
        {
            // A new Person is built on each call, so changes a caller makes to the returned object
            // are not seen by the next call.
            return new Person()
            {
                AcceptOffers = true,
                Email = "mockup@mockcompany.example",
                FirstName = "Mockup",
                LastName = "Fake",
                MobilePhone = "072112233",
                Phone = "+468112233",
                ReceiptCount = 7
            };
        }

        public void UpdatePerson(Person person, bool clearImages = true, bool saveDevices = true, bool saveContent = true, bool saveOrganizations = true)
        {
            // Throws on every call, so nothing passed here is saved.
            throw new NotImplementedException();
        }

        public IList<Organization> GetOrganizations()
        {
            // Builds a fresh list holding a single organization on each call; adding to or
            // removing from it does not affect later calls.
            IList<Organization> result = new List<Organization>();
            result.Add(new Organization()
                {
                    Id = "112233445566",
                    Name = "Mockup organization name",
                    Phone = "+46811223344",
                    Vat = "SE999999999901"
                }                
                );
            return result;
        }

        /// <summary>
        /// Both GetOrganization overloads throw, so a lookup by id finds nothing, even for the id
        /// that GetOrganizations returns.
        /// </summary>
        public Organization GetOrganization(string id)
        {
            throw new NotImplementedException();
        }

        public Organization GetOrganization(int id)
        {
            throw new NotImplementedException();
        }

        public Employee GetEmployee(string organizationId)
        {
            throw new NotImplementedException();
        }

        public AccountingNumber GetAccountingNumber(string id)
        {
            throw new NotImplementedException();
        }

        public AccountingNumber GetAccountingNumber(int id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Because the method is async, the NotImplementedException is stored in the returned task
        /// and surfaces when the task is awaited, not at the call itself.
        /// </summary>
        public async Task<IList<Feed>> GetFeeds(string organizationId)
        {
            throw new NotImplementedException();
        }

        public async Task<IList<FeedItem>> GetPersonalFeedItems()
        {
            throw new NotImplementedException();
        }

        public IList<TagGroup> GetTagGroups()
        {
            throw new NotImplementedException();
        }

        public IList<TagGroup> FindTags(string freeText)
        {
            throw new NotImplementedException();
        }

        public int AddTag(Tag tag)
        {
            throw new NotImplementedException();
        }

        public void UpdateTag(Tag tag)
        {
            throw new NotImplementedException();
        }

        public void UpdateTags(List<Tag> tags)
        {
            throw new NotImplementedException();
        }

        public async Task<bool> SetPhoneNumber(string phoneNumber, string region)
        {
            throw new NotImplementedException();
        }

        public async Task<string> ConfirmPhoneNumber(string verificationCode)
        {
            throw new NotImplementedException();
        }

        public IList<Destination> GetDestinations(string organizationId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unlike the async members, this one is not async, so it throws at the call before any
        /// task is returned.
        /// </summary>
        public Task<bool> DeleteAccount()
        {
            throw new NotImplementedException();
        }

        public OptionalServicesLicenses GetOptionalServicesLicenses()
        {
            throw new NotImplementedException();
        }
    }

    
}
