/*
 * Exposes the static UploadManager through the IUploadManager interface. UploadManagerFactory's
 * static constructor creates a single UploadManagerImpl, and every call to GetManager returns that
 * same instance. Each method of the implementation passes straight through to the matching static
 * member of UploadManager, so all callers share its state and events. UploadManagerImplMock
 * implements the same interface but throws NotImplementedException from every member.
 */
using com.torrolix.mobile.core.SAL;
using System;
using System.Linq;

/*
 * This class is a simple wrapper for the UploadManager objects since there is no major need for any flexability 
 * in the usage of generics and callbacks. Having this wrapper loosely couples the View logiv from the BL components.
 */
namespace com.torrolix.mobile.core.BL
{
	static class UploadManagerFactory
	{
		static UploadManagerFactory()
		{
			_manager = new UploadManagerImpl();
		}

		/// <summary>
		/// Assigned only in the static constructor, which runs before GetManager can be called, so
		/// GetManager never returns null.
		/// </summary>
		private static IUploadManager _manager;

		public static IUploadManager GetManager()
		{
			return _manager;
		}
	}

	class UploadManagerImpl : IUploadManager
	{
		/// <summary>
		/// Reports the static UploadManager.IsUpdating flag, so it reflects uploads started through
		/// any caller.
		/// </summary>
		public bool IsUploading()
		{
			return UploadManager.IsUpdating;
		}

		/// <summary>
		/// Handlers attach to a static event, so a subscriber stays referenced and keeps receiving
		/// calls until the matching Remove method is given an equal delegate.
		/// </summary>
		public void SetUploadStartedHandler(EventHandler handler)
		{
			UploadManager.UploadStarted += handler;
		}

		public void RemoveUploadStartedHandler(EventHandler handler)
		{
			UploadManager.UploadStarted -= handler;
		}

		public void SetUploadFinishedHandler(EventHandler handler)
		{
			UploadManager.UploadFinished += handler;
		}

		public void RemoveUploadFinishedHandler(EventHandler handler)
		{
			UploadManager.UploadFinished -= handler;
		}

		/// <summary>
		/// IsLocked and Lock pass the identifier and upload type to UploadManager unchanged.
		/// </summary>
		public bool IsLocked(int identifier, UploadType type)
		{
			return UploadManager.IsLocked(identifier, type);
		}

		public void Lock(int identifier, UploadType type)
		{
			UploadManager.Lock(identifier, type);
		}

		/// <summary>
		/// These upload methods return void, so no result or task reaches the caller.
		/// </summary>
		public void UploadReceipts()
		{
			UploadManager.UploadReceipts();
		}

		public void UploadStores()
		{
			UploadManager.UploadStores();
		}

		public void UploadPerson()
		{
			UploadManager.UploadPerson();
		}

		public void UploadTags()
		{
			UploadManager.UploadTags();
		}

		public void UploadExpenseReports()
		{
			UploadManager.UploadExpenseReports();
		}

		public void UploadExpenseRecords()
		{
			UploadManager.UploadExpenseRecords();
		}

		public void UploadOffers()
		{
			UploadManager.UploadOffers();
		}

		public void UploadNotifications()
		{
			UploadManager.UploadNotifications();
		}

		public void UploadCardTransactions()
		{
			UploadManager.UploadCardTransactions();
		}
	}

	class UploadManagerImplMock : IUploadManager
	{
		public bool IsUploading()
		{
			throw new NotImplementedException();
		}

		public void SetUploadStartedHandler(EventHandler handler)
		{
			throw new NotImplementedException();
		}

		public void RemoveUploadStartedHandler(EventHandler handler)
		{
			throw new NotImplementedException();
		}

		public void SetUploadFinishedHandler(EventHandler handler)
		{
			throw new NotImplementedException();
		}

		public void RemoveUploadFinishedHandler(EventHandler handler)
		{
			throw new NotImplementedException();
		}

		public bool IsLocked(int identifier, UploadType type)
		{
			throw new NotImplementedException();
		}

		public void Lock(int identifier, UploadType type)
		{
			throw new NotImplementedException();
		}

		public void UploadReceipts()
		{
			throw new NotImplementedException();
		}

		public void UploadStores()
		{
			throw new NotImplementedException();
		}

		public void UploadPerson()
		{
			throw new NotImplementedException();
		}

		public void UploadTags()
		{
			throw new NotImplementedException();
		}

		public void UploadExpenseReports()
		{
			throw new NotImplementedException();
		}

		public void UploadExpenseRecords()
		{
			throw new NotImplementedException();
		}

		public void UploadOffers()
		{
			throw new NotImplementedException();
		}

		public void UploadNotifications()
		{
			throw new NotImplementedException();
		}

		public void UploadCardTransactions()
		{
			throw new NotImplementedException();
		}
	}
}
