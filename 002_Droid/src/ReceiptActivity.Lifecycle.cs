/*
 * Sets up and tears down the receipt and expense screen across the Android activity lifecycle.
 * PrepareExpense creates or loads an ExpenseRecord or a Receipt depending on _containerType. It
 * does this either from ids through CoreFacade or by deserializing the strings that
 * OnSaveInstanceState put into the Bundle under the same keys. It also pushes a Jint engine and
 * subscribes to CoreFacade.Synchronized, and OnDestroy undoes both under the same InTransaction
 * test. OnResume finishes a pending attachment flow kept in fields, and OnCreateOptionsMenu shows
 * or enables menu items from the loaded record or receipt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;

using Java.IO;
using Java.Lang;
using Java.Net;

using Math = System.Math;
using Stream = System.IO.Stream;
using StringBuilder = System.Text.StringBuilder;
using Uri = Android.Net.Uri;
using File = Java.IO.File;
using Object = Java.Lang.Object;
using CoreHelpers = com.torrolix.mobile.core.SAL.Helpers;
using Android.Support.Design.Widget;
using Android.Views.InputMethods;
using Android.Text;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
	{
		/// <summary>
		/// Runs the three paths in turn: a fresh start with no Bundle, for either a new or an
		/// existing item; a restore from a Bundle, which only rebuilds state for the EXPENSE_RECORD
		/// container; and, for both, the shared setup from _syncHelper down to the theme choice.
		/// Finish() returns early, which skips that shared setup, so the Synchronized subscription
		/// is not made on those paths.
		/// </summary>
		protected void PrepareExpense(Bundle savedInstanceState)
		{
			// This push is paired with the PopJintEngine in OnDestroy. Both test InTransaction, so
			// the stack stays balanced only if the flag has the same value at creation and at
			// destruction.
			if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
			{
				CoreFacade.Instance.PushJintEngine();
			}
			CoreFacade.Instance.SetContainer(_containerType);
			if (savedInstanceState == null)
			{
				try
				{
					// The pictures folder is created if it is missing. Its files are wiped only
					// outside an expense-record transaction, so images from a transaction still in
					// progress survive. Any IO failure is ignored and startup goes on.
					var picturesPath = new File(this.ApplicationContext.FilesDir, "SparaKvittotPictures");
					if (!picturesPath.Exists())
						picturesPath.Mkdirs();
					// we will delete all files when not in expense record  transaction
					if (!CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
					{
						foreach (var tmpFile in picturesPath.ListFiles())
						{
							Utilities.WriteLine ("Deleting temporary file: {0}", tmpFile.AbsolutePath);
							tmpFile.Delete();
						}
					}
				}
				catch
				{
					// Suppress
				}
				if (_newExpense)
				{
					if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
					{
						// A new record is stamped with UTC creation time. The organization, the
						// category and the incoming expense report are each attached only when
						// their id or object was supplied.
						_record = new ExpenseRecord();
						_record.DateCreated = DateTime.UtcNow;
						if (!string.IsNullOrEmpty(_organizationId))
						{
							_organization = CoreFacade.Instance.GetOrganization(_organizationId);
						}
						if (!string.IsNullOrEmpty(_categoryId))
						{
							_category = CoreFacade.Instance.GetExpenseCategory(_categoryId);
							if (_category != null)
							{
								SetupRepresentation(_category);
							}
						}
						if (_expenseReportIn != null)
						{
							_expenseReport = _expenseReportIn;
							_record.ExpenseReportId = _expenseReportIn.Id;
						}
						CoreFacade.Instance.PrepareReceiptVerification(_record, _organizationId, _categoryId, _cardTransactionId);
					}
					else
					{
						_receipt = new Receipt();
						_isCustomerCreated = _receipt.IsCustomerCreated = true;
						CoreFacade.Instance.PrepareReceipt(_receipt);
					}
				}
				else
				{
					if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
					{
						// This attributes are only for a verification
						_record = CoreFacade.Instance.ExpenseReportTransaction.StartExpenseRecordTransaction(_expenseId);

						if (_record == null || string.IsNullOrEmpty(_record.ExpenseReportId))
							_expenseReport = null;

						if (_record != null && _record.VerificationType == VerificationType.RECEIPT)
						{
							if (!string.IsNullOrEmpty(_organizationId))
							{
								_organization = CoreFacade.Instance.GetOrganization(_organizationId);
							}
							_category = _record.GetExpenseCategory();
							if (_category != null)
							{
								// Both the working and the incoming category id are set from the
								// record's own category, so the two start out equal.
								_incomingCategoryId = _categoryId = _category.Id;
							}

							_verification = _record.ReceiptVerification;
							CoreFacade.Instance.PrepareReceiptVerification(_record, null, null, null);
						}
						else
						{
							Finish();
							return;
						}


					}
					else
					{
						if (!string.IsNullOrEmpty(_receiptId))
						{
							// The local store is tried first. If it has no match, the remote fetch
							// is run on a pool thread and awaited with Wait(), which blocks the
							// caller until the receipt arrives.
							_receipt = CoreFacade.Instance.GetReceipt(_receiptId);

							if (_receipt == null)
							{
								var t = Task<Receipt>.Run(() =>
								{
									var t0 = CoreFacade.Instance.GetRemoteReceipt(_receiptId);
									var res = t0.Result;
									_receipt = res;
									return _receipt;
								});
								t.Wait();
							}

						}
						else if (_receiptIdentifier != -1)
						{
							_receipt = CoreFacade.Instance.GetReceipt(_receiptIdentifier);
						}

						_isCustomerCreated = _receipt.IsCustomerCreated;
						_currentStore = CoreFacade.Instance.GetStore(_receipt.StoreIdentifier);
						CoreFacade.Instance.PrepareReceipt(_receipt);
					}

					if (_record != null)
					{
						// The store name is updated through SafeRunOnUiThread because it changes
						// views.
						Helpers.SafeRunOnUiThread(this, () => UpdateStoreName());
						if (!string.IsNullOrEmpty(_record.ExpenseReportId))
						{
							_expenseReport = CoreFacade.Instance.GetExpenseReport(_record.ExpenseReportId);
						}
						_organizationId = _record.OrganizationId;
					}
				}
			}
			else
			{
				// The flag stays true only until OnResume resets it. Code in between can use it to
				// tell a restore from a fresh start.
				_restoredFromSavedInstance = true;
				if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
				{
					// Restore expense report
					string expenseReportString = savedInstanceState.GetString(NewExpenseReportKey);
					if (!string.IsNullOrEmpty(expenseReportString))
					{
						_newExpenseReport = CoreHelpers.deserializeAll<ExpenseReport>(expenseReportString);
					}

					expenseReportString = savedInstanceState.GetString(ExpenseRecordKey);
					if (!string.IsNullOrEmpty(expenseReportString))
					{
						_record = CoreHelpers.deserializeAll<ExpenseRecord>(expenseReportString);
						if (_record != null)
						{
							_organization = CoreFacade.Instance.GetOrganization(_record.OrganizationId);
							// Only content whose Identifier is negative is rebuilt from its file.
							// The holder is set just for the call and cleared afterwards. An
							// ATTACHMENT that yields a bitmap is cached in _bitmapAndKeysTable by
							// its identifier.
							if (_record.ReceiptVerification.Content != null)
							{
								foreach (var c in _record.ReceiptVerification.Content)
								{
									if (c.Identifier < 0)
									{
										_currentAttachmentHolder = new AttachmentHolder
										{
											Content = c
										};
										Bitmap bmap = PrepareImageAndAddToContent(c.FileName, c.Type, false, false, false);
										if (c.Type == Content.AttachmentType.ATTACHMENT && bmap != null)
										{
											_bitmapAndKeysTable.Add(c.Identifier, bmap);
										}
										_currentAttachmentHolder = null;
									}
								}
							}
							if (!string.IsNullOrEmpty(_record.ExpenseReportId))
							{
								_expenseReport = CoreFacade.Instance.GetExpenseReport(_record.ExpenseReportId);
							}
						}
						else
						{
							Finish();
							return;
						}
					}

					expenseReportString = savedInstanceState.GetString(CurrentAttachmentHolderKey);
					if (!string.IsNullOrEmpty(expenseReportString))
					{
						var content = CoreHelpers.deserializeAll<Content>(expenseReportString);
						_currentAttachmentHolder = new AttachmentHolder();
						_currentAttachmentHolder.Content = content;
					}
					expenseReportString = savedInstanceState.GetString(CurrentRequestDataKey);
					if (!string.IsNullOrEmpty(expenseReportString))
					{
						_currentRequestData = CoreHelpers.deserializeAll<Intent>(expenseReportString);
					}
					// An explicit _categoryId wins. Otherwise the category and its id are taken
					// back from the restored record.
					if (!string.IsNullOrEmpty(_categoryId))
					{
						_category = CoreFacade.Instance.GetExpenseCategory(_categoryId);
					}
					else if (_record != null)
					{
						_category = _record.GetExpenseCategory();
						if (_category != null)
						{
							_categoryId = _category.Id;
						}
					}
				}
			}
			_syncHelper = new SynchronizedHelper
			{
				CustomFieldScriptsUpdateHandler = HandleCustomScriptsUpdated,
			};

			// This subscription is removed in OnDestroy.
			CoreFacade.Instance.Synchronized += Synchronized;
			
			_hasCamera = PackageManager.HasSystemFeature(PackageManager.FeatureCamera);

			// The strict-colors theme is used when the organization accent differs from the theme
			// primary, or below Lollipop. For example, "#ff3366cc".Substring(3) is "3366cc" and
			// "#3366cc".Substring(1) is "3366cc", so these match and the theme stays unless the
			// device is pre-Lollipop.
			if (_organization != null && !string.IsNullOrEmpty(_organization.AccentColor) && (Resources.GetString(Resource.Color.theme_primary_color).Substring(3) != _organization.AccentColor.Substring (1)
			    || Build.VERSION.SdkInt < BuildVersionCodes.Lollipop))
			{
				SetTheme(Resource.Style.SparaKvittot_Theme7_Back_StrictColors_Styptic);
			}	
		}

		void OnPageFinished ()
		{
			UpdateReceiptViewHeight ();
		}

		/// <summary>
		/// The web view is sized to reach down to the drag view. For example, drag top 900 and web
		/// view top 200 give a height of 700 + 10 = 710. Both tops are global visible coordinates,
		/// and RequestLayout applies the new height.
		/// </summary>
		void UpdateReceiptViewHeight ()
		{
			var webViewLocation = new Rect ();
			var dragViewLocation = new Rect ();
			Utilities.WriteLine ("Actionbar height: {0}", SupportActionBar.Height);
			_dragView.GetGlobalVisibleRect (dragViewLocation);
			_receiptWebView.GetGlobalVisibleRect (webViewLocation);
			_receiptWebView.LayoutParameters.Height = dragViewLocation.Top - webViewLocation.Top + 10;
			Utilities.WriteLine ("WebView height: {0}", _receiptWebView.Height);
			Utilities.WriteLine ("WebView top {0}", webViewLocation.Top);
			Utilities.WriteLine ("SlidingView top {0}", dragViewLocation.Top);
			_receiptWebView.RequestLayout ();
		}

		/// <summary>
		/// Each store field is shown only when it has a value. An empty name hides the label, and
		/// an empty icon URL hides the icon; otherwise the icon is loaded asynchronously.
		/// </summary>
		void UpdateStoreName()
		{
			if (!string.IsNullOrEmpty (_record.ReceiptVerification.StoreNameFromStoreId)) {
				_storeName.Text = _record.ReceiptVerification.StoreNameFromStoreId;
				_storeName.Visibility = ViewStates.Visible;
			} else {
				_storeName.Text = "";
				_storeName.Visibility = ViewStates.Gone;
			}
			if (!string.IsNullOrEmpty (_record.ReceiptVerification.StoreIconUrl)) {
				Helpers.BeginDownloadingImageAsync (_record.ReceiptVerification.StoreIconUrl, _storeIcon);
			} else {
				_storeIcon.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// The three store fields are cleared together before the views are refreshed, so the
		/// display never shows a partial store.
		/// </summary>
		void ClearStoreName()
		{
			_record.ReceiptVerification.StoreId = null;
			_record.ReceiptVerification.StoreNameFromStoreId = null;
			_record.ReceiptVerification.StoreIconUrl = null;
			UpdateStoreName ();

		}

		protected override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			try {
				if (_newExpenseReport != null) {
					outState.PutString (NewExpenseReportKey, CoreHelpers.SerializeAll (_newExpenseReport));
				}

				// Data is blanked on the live content objects before serializing, so the Bundle
				// string carries no content data. Those objects keep the empty value afterwards.
				if (_record.ReceiptVerification.Content != null) {
					foreach (var c in _record.ReceiptVerification.Content) {
						c.Data = "";
					}
				}
				var expenseReportObjectString = CoreHelpers.SerializeAll (_record, new CoreHelpers.ContractResolverAllExceptIVerification ());
				outState.PutString (ExpenseRecordKey, expenseReportObjectString);

				if (!string.IsNullOrEmpty (_photoAbsolutePath)) {
					outState.PutString (PhotoPathKey, _photoAbsolutePath);
				}
				if (_currentAttachmentHolder != null && _currentAttachmentHolder.Content != null) {
					var contentString = CoreHelpers.SerializeAll (_currentAttachmentHolder.Content);
					outState.PutString (CurrentAttachmentHolderKey, contentString);
				}

				// The flags, grid position and request code written here are what the attachment
				// flow in OnResume reads. Any exception is logged and the save is partly skipped.
				outState.PutBoolean (IsDirtyKey, _isDirty);
				outState.PutString (LastRepCompanyUsedKey, _latestRepCompanyUsed);
				outState.PutInt (CurrentAttachmentColKey, _currentAttachmentCol);
				outState.PutInt (CurrentAttachmentIdKey, _currentAttachmentId);
				outState.PutInt (CurrentAttachmentRowKey, _currentAttachmentRow);
				outState.PutInt (CurrentRequestCodeKey, _currentRequestCode);
				outState.PutBoolean (CurrentHandleAttachmentKey, _handleAddAttachment);
				outState.PutBoolean (CurrentHandleNewExpenseRecordKey, _newRecordReceived);
				if (_currentRequestData != null)
					outState.PutString (CurrentRequestDataKey, CoreHelpers.SerializeAll(_currentRequestData));


			}
			catch (System.Exception ex) {
				Utilities.WriteLine ("Unable to save instance {0}", ex.Message);
			}
		}

		void HandleUnauthorizedAccess(object sender, EventArgs e)
		{
			Finish();
		}

		/// <summary>
		/// The current attachment bitmap is released, and the Jint push, the Synchronized handler,
		/// the Jint callback and the UnauthorizedAccess handler are all undone before the base
		/// call.
		/// </summary>
		protected override void OnDestroy()
		{
			if (_currentAttachmentHolder != null)
			{
				DisposeBitmap(_currentAttachmentHolder.Bitmap);
			}

			CoreFacade.Instance.Synchronized -= Synchronized;
			if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
			{
				CoreFacade.Instance.PopJintEngine();
			}
			CoreFacade.Instance.SetJintCallback(null);
			Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;
			base.OnDestroy();
		}

		protected override void OnResume()
		{
			// This runs only when an attachment result is pending. The flag is cleared at once so
			// a later resume does not repeat it.
			if (_handleAddAttachment)
			{
				var updateText = true;
				_handleAddAttachment = false;
				// A holder that already had a bitmap or a ShareUrl skips the name prompt. Its old
				// bitmap is disposed before the new image is prepared.
				if (_currentAttachmentHolder.Bitmap != null || !string.IsNullOrEmpty(_currentAttachmentHolder.Content.ShareUrl))
				{
					updateText = false;
				}
				DisposeBitmap(_currentAttachmentHolder.Bitmap);
				
				var fileName = "";
				// Request code 11 takes its path from the saved intent's data URI, which is then
				// dropped. Every other code uses _photoAbsolutePath. Only code 10 passes moveImage
				// = true.
				if (_currentRequestCode == 11)
				{
					Android.Net.Uri selectedImageUri = _currentRequestData.Data;
					_currentRequestData = null;
					string picturePath = ImageUtils.GetPathToImage(selectedImageUri, this);
					if (Helpers.ResolveImagePath(this, selectedImageUri, ref picturePath, "image/jpg"))
					{
						fileName = picturePath;
					}
				}
				else
				{
					fileName = _photoAbsolutePath;
				}

				var moveImage = (_currentRequestCode == 10);
				_currentRequestCode = 0;
				if(!string.IsNullOrEmpty(fileName)) {
					Bitmap bmap = PrepareImageAndAddToContent(fileName, Content.AttachmentType.ATTACHMENT, true, true, moveImage);
					if(bmap != null) {
						_currentAttachmentHolder.Bitmap = bmap;
						_currentAttachmentHolder.ImageView.SetAdjustViewBounds(true);
						_currentAttachmentHolder.ImageView.SetScaleType(ImageView.ScaleType.FitXy);
						_currentAttachmentHolder.ImageView.SetImageBitmap(_currentAttachmentHolder.Bitmap);
						if (updateText)
						{
							var dialogHelper = new DialogHelper(SupportFragmentManager, this);
							dialogHelper.EditValue(StringResourceAccessor.GetString("ENTER_NAME"), "", false, false, false,
								StringResourceAccessor.GetString("DESCRIPTION"), (result) =>
								{
									// Only OK stores the description. On any result the grid is
									// emptied, the holder and views are cleared, the UI is rebuilt
									// and the item is marked dirty.
									if (result.Result == DialogHelper.DialogResult.OK)
									{
										_currentAttachmentHolder.Content.Description = result.Value1;
										_currentAttachmentHolder.TextView.Text = result.Value1;
										// Focus is cleared and the keyboard hidden 500 ms later,
										// posted on _slidingTopView.
										_slidingTopView.PostDelayed(() =>
										{
											if (CurrentFocus != null)
											{
												CurrentFocus.ClearFocus();
											}
											Helpers.HideSoftKeyboard(this);
										}, 500);
									}
									_currentAttachmentCol = 0;
									_currentAttachmentRow = 0;
									_gridLayout.RemoveAllViews();
									_currentAttachmentHolder = null;
									_views.Clear();
									InitUI();

									SetDirty();
								});
						}
						else
						{
							_currentAttachmentHolder = null;
						}
					}
				}
			}
            _restoredFromSavedInstance = false;
            base.OnResume();
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			_menu = menu;
			// The menu is inflated only once a record or receipt exists. Until then the base menu
			// is returned with no items.
			if ((_record != null) || (_receipt != null)) {

				Content c = null;

				new MenuInflater (this).Inflate (Resource.Menu.ReceiptActivityMenu, menu);

				_menuSave = _menu.FindItem(Resource.Id.menu_save);
				_menuSave.SetTitle(StringResourceAccessor.GetString("SAVE"));
				_menuSave.SetVisible(_isDirty);

				_menu.FindItem(Resource.Id.menu_camera).SetTitle(StringResourceAccessor.GetString("CHOOSE_IMAGE"));

				var menu_remove_receipt = _menu.FindItem(Resource.Id.menu_remove_receipt);
				if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
				{
					menu_remove_receipt.SetTitle(StringResourceAccessor.GetString("REMOVE_EXPENSE_RECORD"));
				}
				else
				{
					menu_remove_receipt.SetTitle( StringResourceAccessor.GetString("REMOVE_RECEIPT"));
				}
				if (_containerType == CustomFieldContainerType.EXPENSE_RECORD && (_record.ReceiptVerification != null))
				{
					// Removal is hidden for a new expense, or when the card transaction IsFtg, and
					// shown otherwise.
					menu_remove_receipt.SetVisible(_newExpense || (_record.ReceiptVerification.CardTransaction != null 
					                               && _record.ReceiptVerification.CardTransaction.IsFtg) ? false : true);
				}

				var menu_ocr_scan = _menu.FindItem(Resource.Id.menu_ocr_scan);
				if (_containerType == CustomFieldContainerType.EXPENSE_RECORD && (_record.ReceiptVerification != null))
				{
					// OCR stays enabled only when the verification image is missing or
					// customer-created. A record without content disables it outright.
					if ((_record.ReceiptVerification != null) && (_record.ReceiptVerification.Content != null))
					{
						c = _record.ReceiptVerification.Content.FirstOrDefault(p => p.Type == Content.AttachmentType.RECEIPT_VERIFICATION);
						if (c != null && !c.IsCustomerCreated) {
							menu_ocr_scan.SetEnabled (false);
						}
					} else {
						menu_ocr_scan.SetEnabled (false);
					}
				}
				else if (_receipt != null && _receipt.Content != null)
				{
					c = _receipt.Content.FirstOrDefault(p => p.Type == Content.AttachmentType.RECEIPT);
					if (c != null && !c.IsCustomerCreated) {
						menu_ocr_scan.SetEnabled (false);
					}
				} else {
					menu_ocr_scan.SetEnabled (false);
				}

				// OCR is also disabled while _ocrCancellationTokenSource is set.
				if (menu_ocr_scan.IsEnabled && _ocrCancellationTokenSource != null) {
					menu_ocr_scan.SetEnabled (false);
				}

				menu_ocr_scan.SetTitle(StringResourceAccessor.GetString("OCR_SCAN_OPTION"));

				IMenuItem sharemenu = menu.FindItem(Resource.Id.menu_share_receipt);
				if (_containerType == CustomFieldContainerType.RECEIPT)
				{
					if (_receipt != null && _receipt.Content != null)
					{
						c = _receipt.Content.Find(delegate (Content _c) { return _c.Type == Content.AttachmentType.RECEIPT; });
					}
					if (_receipt != null && sharemenu != null)
					{
						// Sharing is hidden for receipts used as an expense, for new items, or
						// when the receipt content has a negative Identifier.
						if (_receipt.Status == StatusType.USED_AS_EXPENSE || _newExpense || _containerType == CustomFieldContainerType.EXPENSE_RECORD || c?.Identifier < 0)
						{
							sharemenu.SetVisible(false);
						}
						else
						{
							sharemenu.SetTitle(StringResourceAccessor.GetString("SHARE"));
						}
					}
				}
				else
				{
					sharemenu.SetVisible(false);
				}
				
				var handOverToCustomer = _menu.FindItem(Resource.Id.menu_hand_over_to_customer);
				if (_receipt != null && _containerType == CustomFieldContainerType.RECEIPT)
				{
					// Hand-over shows, titled as a cancel action, only for a RECEIPT container
					// whose receipt is USED_AS_EXPENSE.
					if (_receipt.Status != StatusType.USED_AS_EXPENSE)
					{
						handOverToCustomer.SetVisible(false);
					}
					else if (handOverToCustomer != null)
					{
						handOverToCustomer.SetTitle(StringResourceAccessor.GetString("CANCEL_HAND_OVER"));
					}
				}
				else
				{
					handOverToCustomer.SetVisible(false);
				}
			}
			return base.OnCreateOptionsMenu (menu);
		}
		
	}
}
