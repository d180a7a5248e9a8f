// The receipt box's handlers for a starting sync (subscribed in ReceiptBoxFragment, missing from the first commit).
using System;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptBoxFragment
	{
		// A download started: the list shows it is refreshing until ReceiptsUpdatedEvent ends it.
		void HandleUpdateStarted(object sender, EventArgs e)
		{
			// The null check covers an update that starts before OnCreateView has looked up the
			// swipe container.
			Helpers.SafeRunOnUiThread(Activity, () => { if (_swipeContainer != null) _swipeContainer.Refreshing = true; });
		}

		// An upload started: the out-of-sync marker follows the receipts still to send.
		void HandleUploadStarted(object sender, EventArgs e)
		{
			Helpers.SafeRunOnUiThread(Activity, UpdateSyncImage);
		}
	}
}
