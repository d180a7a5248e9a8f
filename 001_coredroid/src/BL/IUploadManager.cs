/*
 * Controls uploads: callers can ask whether one is running, attach and detach start and finish
 * handlers, lock items by identifier and UploadType, and trigger an upload for each entity kind.
 */
using System;

namespace com.torrolix.mobile.core.BL
{
    public interface IUploadManager
    {
        bool IsUploading();
        void SetUploadStartedHandler(EventHandler handler);
        void RemoveUploadStartedHandler(EventHandler handler);
        void SetUploadFinishedHandler(EventHandler handler);
        void RemoveUploadFinishedHandler(EventHandler handler);
        bool IsLocked(int identifier, UploadType type);
        void Lock(int identifier, UploadType type);
        void UploadReceipts();
        void UploadStores();
        void UploadPerson();
        void UploadTags();
        void UploadExpenseReports();
        void UploadExpenseRecords();
        void UploadOffers();
        void UploadNotifications();
        void UploadCardTransactions();
    }
}
