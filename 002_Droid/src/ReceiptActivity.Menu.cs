/*
 * Builds the receipt and expense screen's popup and action-bar menus and sends each chosen item to
 * a save, delete, picture, OCR, share, hand-over or fetch action. Item visibility and enabled
 * state come from shared activity state: _containerType, _isDirty, _newExpense, the attachments of
 * _record or _receipt, and whether _ocrCancellationTokenSource is set. Saving passes through a
 * last-update check and an optional one-time OCR help dialog, then calls SaveExpense or
 * SaveReceipt depending on the container type. OnActivityResult applies results from launched
 * screens to the record, store, tags or category, and rebuilds the form by clearing _views before
 * InitUI. Back navigation closes a preview, discards unsaved changes after confirmation, or
 * finishes directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views.InputMethods;
using Android.Widget;
using com.torrolix.mobile.core;
using Core = com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using Android.Webkit;
using Android.Database;
using Android.Provider;
using Android.Support.V4.View;
using Android.Views;
using com.torrolix.mobile.resources;
using Uri = Android.Net.Uri;
using Java.IO;
using Helpers = com.torrolix.mobile.droid.Helpers;
using Java.Lang;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
	{
		/// <summary>
		/// Builds a fresh PopupMenu on each call, so the items reflect state at the moment it
		/// opens. The local content is captured by the click handler below, which resets it before
		/// use so a value found during setup is never reused by a click.
		/// </summary>
		public void SetupOptionsMenu(Context context, View anchorView)
		{
			var menu = new PopupMenu(context, anchorView);
			menu.Inflate(Resource.Menu.saveExpensePopup);
			Content content = null;

			var menuItem = menu.Menu.FindItem(Resource.Id.action_SaveExpense);
			menuItem.SetTitle(StringResourceAccessor.GetString("SAVE"));
			// The save item shows only while there are unsaved changes.
			menuItem.SetVisible(_isDirty);

			menu.Menu.FindItem(Resource.Id.action_AddReceiptPicture).SetTitle(StringResourceAccessor.GetString("CHOOSE_IMAGE"));

			var menuItemRemove = menu.Menu.FindItem(Resource.Id.action_RemoveReceipt);
			var menuItemFetchExpenses = menu.Menu.FindItem(Resource.Id.action_Fetch_Expenses);
			menuItemFetchExpenses.SetTitle(StringResourceAccessor.GetString("FETCH_FROM_ONGOING_EXPENSES"));
			// Fetch starts hidden and is shown further down only for an expense record that has a
			// card transaction.
			menuItemFetchExpenses.SetVisible(false);
			if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
			{
				menuItemRemove.SetTitle(StringResourceAccessor.GetString("REMOVE_EXPENSE_RECORD"));

			}
			else
			{
				menuItemRemove.SetTitle(StringResourceAccessor.GetString("REMOVE_RECEIPT"));
			}
			// The ternary binds after ||, so the item is hidden when the expense is new, or when
			// it is an expense record whose card transaction has IsFtg set. In every other case it
			// is visible.
			menuItemRemove.SetVisible(_newExpense ||
				(_containerType == CustomFieldContainerType.EXPENSE_RECORD
					&& _record.ReceiptVerification.CardTransaction != null
					&& _record.ReceiptVerification.CardTransaction.IsFtg) ? false : true);

			// OCR is disabled when the matching attachment exists but was not customer-created, or
			// when there is no content list at all. When the list exists but holds no matching
			// attachment, the item keeps its inflated state.
			var menuItemOCR = menu.Menu.FindItem(Resource.Id.action_OCR);
			if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
			{
				if (_record.ReceiptVerification.CardTransaction != null)
					menuItemFetchExpenses.SetVisible(true);
				if (_record.ReceiptVerification != null && _record.ReceiptVerification.Content != null)
				{
					content = _record.ReceiptVerification.Content.FirstOrDefault(c => c.Type == Content.AttachmentType.RECEIPT_VERIFICATION);
					if (content != null && !content.IsCustomerCreated)
						menuItemOCR.SetEnabled(false);
				}
				else
				{
					menuItemOCR.SetEnabled(false);
				}
			}
			else if (_receipt.Content != null)
			{
				content = _receipt.Content.FirstOrDefault(c => c.Type == Content.AttachmentType.RECEIPT);
				if (content != null && !content.IsCustomerCreated)
					menuItemOCR.SetEnabled(false);
			}
			else
			{
				menuItemOCR.SetEnabled(false);
			}
			// A non-null cancellation source means an OCR run is in progress, so OCR cannot be
			// started a second time.
			if (menuItemOCR.IsEnabled && _ocrCancellationTokenSource != null)
			{
				menuItemOCR.SetEnabled(false);
			}
			menuItemOCR.SetTitle(StringResourceAccessor.GetString("OCR_SCAN_OPTION"));



			var menuItemShare = menu.Menu.FindItem(Resource.Id.action_Share);
			if (_containerType == CustomFieldContainerType.RECEIPT)
			{
				if (_receipt.Content != null)
				{
					content = _receipt.Content.Find(delegate (Content c) { return (c.Type == Content.AttachmentType.RECEIPT); });
				}
				// content?.Identifier < 0 evaluates to false when content is null, so a missing
				// attachment does not hide Share. Only a negative identifier does, and
				// OnBackPressed treats such content as a temporary file.
				if (menuItemShare != null && (_receipt.Status == StatusType.TRANSFER || _newExpense || _containerType == CustomFieldContainerType.EXPENSE_RECORD || content?.Identifier < 0))
				{
					menuItemShare.SetVisible(false);
				}
				else if (menuItemShare != null)
				{
					menuItemShare.SetTitle(StringResourceAccessor.GetString("SHARE"));
				}
			}
			else
			{
				menuItemShare.SetVisible(false);
			}

			// Cancel hand-over is offered only for a receipt whose status is TRANSFER.
			var menuItemCancel = menu.Menu.FindItem(Resource.Id.action_CancelHandOverReceipt);
			if (_containerType == CustomFieldContainerType.RECEIPT)
			{
				if (_receipt.Status != StatusType.TRANSFER)
				{
					menuItemCancel.SetVisible(false);
				}
				else if (menuItemCancel != null)
				{
					menuItemCancel.SetTitle(StringResourceAccessor.GetString("CANCEL_HAND_OVER"));
				}
			}
			else
			{
				menuItemCancel.SetVisible(false);
			}

			menu.MenuItemClick += (sender, e) =>
			{
				content = null;
				switch (e.Item.ItemId)
				{
					case Resource.Id.action_RemoveReceipt:
						DeleteExpense(true);
						break;
					case Resource.Id.action_AddReceiptPicture:
						PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
						break;
					case Resource.Id.action_SaveExpense:

						DoSaveExpense();
						break;
					case Resource.Id.action_OCR:
						// The attachment is looked up again at click time, because the data may
						// have changed since the menu was built.
						if (_containerType == CustomFieldContainerType.EXPENSE_RECORD && _record.ReceiptVerification != null && _record.ReceiptVerification.Content != null)
							content = _record.ReceiptVerification.Content.FirstOrDefault(c => c.Type == Content.AttachmentType.RECEIPT_VERIFICATION);
						else if (_containerType == CustomFieldContainerType.RECEIPT)
							content = _receipt.Content.FirstOrDefault(c => c.Type == Content.AttachmentType.RECEIPT);
						if (content != null)
							StartOCR(content, false, false, false);
						else
						{
							Toast.MakeText(this, "Ingen kvittobild är vald", ToastLength.Short).Show();
						}

						break;
					// If the attachment has a positive identifier, the user picks between hand
					// over (index 0) and share (index 1). If there is no attachment, hand-over
					// starts directly. If an attachment exists without a positive identifier,
					// nothing happens.
					case Resource.Id.action_Share:
						content = null;
						if (_receipt.Content != null)
						{
							content = _receipt.Content.Find(delegate (Content c) { return (c.Type == Content.AttachmentType.RECEIPT); });
						}
						if (content != null)
						{
							if (content?.Identifier > 0)
							{
								string[] items = { StringResourceAccessor.GetString("HAND_OVER_RECEIPT"), StringResourceAccessor.GetString("SHARE_RECEIPT") };
								var dialogHelper = new DialogHelper(SupportFragmentManager);

								dialogHelper.AskForOption(StringResourceAccessor.GetString("SHARE"), items, 0, result =>
								{
									switch (result.Result)
									{
										case DialogHelper.DialogResult.OK:
											if (result.Selected == 0)
											{
												HandOverReceipt();
											}
											else if (result.Selected == 1)
											{
												ShareReceipt();
											}
											break;
									}
								});
							}
						}
						if (content == null)
						{
							HandOverReceipt();
						}
						break;
					case Resource.Id.action_CancelHandOverReceipt:
						TakeBackReceipt();
						break;
					// The result returns under request code 39. OnActivityResult handles it by
					// reloading the record with the returned id.
					case Resource.Id.action_Fetch_Expenses:
						var intent = new Intent(this, typeof(TransactionExpenseListActivity));
						intent.PutExtra("param_expense_record_id", _record.Id);
						intent.PutExtra("param_organization_id", _organization.Id);
						intent.PutExtra("param_transaction_id", _record.ReceiptVerification.CardTransaction.Id);
						StartActivityForResult(intent, 39);
						break;
				}
			};

			menu.Show();
		}

		/// <summary>
		/// Returns early when the last-update check fails. It then scans _views for any field whose
		/// CustomFieldDefinitionTag has EqualsOcrValue == 1, which decides whether the OCR help
		/// dialog may be needed.
		/// </summary>
		public async void DoSaveExpense()
		{
			if (!await Helpers.CheckExpenseLastUpdate(SupportFragmentManager, this, _expenseId))
				return;


            var containsOcr = false;
            foreach (DictionaryEntry pair in _views)
            {
                var tag = pair.Value as View;
                if (tag != null)
                {
                    var definitionTag = tag.Tag as CustomFieldDefinitionTag;
                    if (definitionTag != null)
                        if (definitionTag.CustomFieldDefinition.EqualsOcrValue == 1)
                            containsOcr = true;
                }
            }

            // The TaskCompletionSource lets the callback-based dialog be awaited. When no dialog
            // is needed it is completed at once, so the await continues immediately. The
            // preference is written only on OK, so a cancel aborts this save and the help appears
            // again on the next save.
            var tcs = new TaskCompletionSource<bool>();
			if (containsOcr && !ApplicationPreferencesFactory.Preferences(this).GetBoolean("OCR_HELP_SHOWED"))
			{
				new DialogHelper(SupportFragmentManager, this).ShowOcrHelp(true, (res) => {
					if (res.Result == DialogHelper.DialogResult.OK)
					{
						ApplicationPreferencesFactory.Preferences(this).PutBoolean("OCR_HELP_SHOWED", true).Apply();
						tcs.SetResult(true);
					}
					else
					{
						tcs.SetResult(false);
					}
				});
			}
			else
			{
				tcs.SetResult(true);
			}

			await tcs.Task;

			// The task has already completed here, so reading Result does not block.
			if (!tcs.Task.Result)
				return;


			if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
				await SaveExpense();
			else
				await SaveReceipt();
		}

		/// <summary>
		/// Offers the same actions from the action bar. Save, remove, camera, OCR and Home return
		/// true, while the share and hand-over cases break and also reach base.
		/// </summary>
		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Resource.Id.menu_save:
					DoSaveExpense();
					return true;
				case Resource.Id.menu_remove_receipt:
					DeleteExpense(true);
					return true;
				case Resource.Id.menu_camera:
					PictureSelected(Content.AttachmentType.RECEIPT_VERIFICATION);
					return true;
				case Resource.Id.menu_ocr_scan:
					// This reads _record whatever the container type is. With no verification
					// content the item does nothing and still returns true.
					if (_record.ReceiptVerification != null && _record.ReceiptVerification.Content != null)
					{
						var content = _record.ReceiptVerification.Content.FirstOrDefault(c => c.Type == Content.AttachmentType.RECEIPT_VERIFICATION);
						if (content != null)
							StartOCR(content, false, false, false);
						else
						{
							Toast.MakeText(this, "Ingen kvittobild är vald", ToastLength.Short).Show();
						}
					}
					return true;
				case Android.Resource.Id.Home:
					OnBackPressed();
					return true;
				case Resource.Id.menu_share_receipt:
					Content content2 = null;
					if (_receipt.Content != null)
					{
						content2 = _receipt.Content.Find(delegate (Content c) { return (c.Type == Content.AttachmentType.RECEIPT); });
					}
					// Unlike the popup, a missing attachment and a non-positive identifier both
					// lead straight to hand-over.
					if (content2 != null && content2?.Identifier > 0)
					{
						string[] items = { StringResourceAccessor.GetString("HAND_OVER_RECEIPT"), StringResourceAccessor.GetString("SHARE_RECEIPT") };
						var dialogHelper = new DialogHelper(SupportFragmentManager);

						dialogHelper.AskForOption(StringResourceAccessor.GetString("SHARE"), items, 0, result =>
						{
							switch (result.Result)
							{
								case DialogHelper.DialogResult.OK:
									if (result.Selected == 0)
									{
										HandOverReceipt();
									}
									else if (result.Selected == 1)
									{
										ShareReceipt();
									}
									break;
							}
						});
					}
					else
					{
						HandOverReceipt();
					}
					break;
				case Resource.Id.menu_hand_over_to_customer:
					TakeBackReceipt();
					break;
			}
			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Creates Transfer when it is missing, so its email and message can prefill the dialog. On
		/// OK it sets action HAND_OVER, stores the entered values, marks the receipt changed and
		/// waits synchronously for the save.
		/// </summary>
		private void HandOverReceipt()
		{
			Helpers.CreateGAEvent(_app.GATracker, "EditReceipt", "ButtonPressed", "HandoverReceipt");
			if (_receipt.Transfer == null)
			{
				_receipt.Transfer = new ReceiptTransfer();
			}
			var dialogHelper = new DialogHelper(SupportFragmentManager);
			dialogHelper.EditReceiptTransferData(_receipt.Transfer.RecipientEmail,
				_receipt.Transfer.Message, result =>
				{
					switch (result.Result)
					{
						case DialogHelper.DialogResult.OK:
							_receipt.Transfer.Action = ActionType.HAND_OVER;
							_receipt.Transfer.RecipientEmail = result.Value1;
							_receipt.Transfer.Message = result.Value2;
							_receipt.IsChanged = true;
							SaveReceipt().Wait();
							break;
					}
				});
		}

		/// <summary>
		/// On confirmation, the whole Transfer is replaced by one carrying only TAKE_BACK, so any
		/// earlier recipient and message are dropped before saving.
		/// </summary>
		private void TakeBackReceipt()
		{
			var dialogHelper = new DialogHelper(SupportFragmentManager, this);
			dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_CANCEL_HAND_OVER"),
				StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
				{
					switch (result.Result)
					{
						case DialogHelper.DialogResult.OK:
							_receipt.Transfer = new ReceiptTransfer
							{
								Action = ActionType.TAKE_BACK
							};
							_receipt.IsChanged = true;
							SaveReceipt().Wait();
							break;
					}
				});
		}
		/// <summary>
		/// Downloads the receipt attachment from ShareUrl into a local file named from a resource
		/// string plus an extension, then opens a send chooser. PDFs keep their content type and
		/// ".pdf". Every other type is sent as image/jpeg with ".jpeg". The progress dialog covers
		/// only the download.
		/// </summary>
		protected async void ShareReceipt()
		{
			if (_receipt.Content != null)
			{
				Content content = null;
				content = _receipt.Content.Find(delegate (Content c) { return (c.Type == Content.AttachmentType.RECEIPT); });
				if (content != null)
				{
					Helpers.CreateGAEvent(_app.GATracker, "EditReceipt", "ButtonPressed", "Share");
					string fileExtension = "";
					var shareIntent = new Intent();
					shareIntent.SetAction(Intent.ActionSend);
					if (content.ContentType == "application/pdf")
					{
						fileExtension = ".pdf";
						shareIntent.SetType(content.ContentType);
					}
					else
					{
						fileExtension = ".jpeg";
						shareIntent.SetType("image/jpeg");
					}
					Uri uri = null;

					_progressDlg.Show();
					uri = await Core.Utilities.GetImageAsync(content.ShareUrl, false, new LocalContentUriConverter(StringResourceAccessor.GetString("SHARE_NAME_RECEIPT") + fileExtension));
					_progressDlg.Dismiss();

					shareIntent.PutExtra(Intent.ExtraStream, uri);
					StartActivity(Intent.CreateChooser(shareIntent, StringResourceAccessor.GetString("SHARE")));
				}
			}
		}

		/// <summary>
		/// Updates the camera and storage flags from the matching entries, and any denied entry
		/// clears hasAllPermissions. Example: camera granted and storage denied gives
		/// _hasCameraPermission true, _hasStoragePermission false and _hasAllRequiredPermissions
		/// false.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			bool hasAllPermissions = true;

			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			for (int i = 0; i < grantResults.Length; i++)
			{
				if (permissions[i] == Android.Manifest.Permission.Camera)
				{
					_hasCameraPermission = grantResults[i] == Permission.Granted;

				}
				else if (permissions[i] == Android.Manifest.Permission.WriteExternalStorage)
				{
					_hasStoragePermission = grantResults[i] == Permission.Granted;
				}

				if (grantResults[i] == Permission.Denied)
				{
					hasAllPermissions = false;
				}
			}
			_hasAllRequiredPermissions = hasAllPermissions;

			if (!hasAllPermissions)
			{
				for (int i = 0; i < permissions.Length; i++)
				{
					// Only the first denied permission that still warrants a rationale shows a
					// dialog, and the method returns afterwards. Choosing cancel or dismiss
					// requests the same permissions again with code 1.
					if (grantResults[i] == Permission.Denied && ShouldShowRequestPermissionRationale(permissions[i]))
					{
						var dialogHelper = new DialogHelper(SupportFragmentManager, this);
						dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("PERMISSIONS_REQUIRED"),
							StringResourceAccessor.GetString("PERMISSIONS_REQUIRED_TEXT_STORAGE_AND_CAMERA"),
							StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("PREVIOUS"), (result) =>
							{
								if (result.Result == DialogHelper.DialogResult.CANCEL || result.Result == DialogHelper.DialogResult.DISMISS)
									this.RequestPermissions(permissions, 1);
							});
						return;
					}
				}
				// This is reached only when no denied permission warrants a rationale, and records
				// that the denial was seen.
				ApplicationPreferencesFactory.Preferences(this).PutBoolean(PREF_KEY_ASKED_FOR_PERMISSIONS_DENIED_ROA, true).Apply();
			}
		}

		/// <summary>
		/// Acts on the request code. Codes 10 and 11 only store the code and intent and set
		/// _handleAddAttachment; the attachment is not processed in this method. Every other code
		/// with a result updates state and usually refreshes the menu or rebuilds the form.
		/// </summary>
		protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			if (resultCode == Result.Ok && requestCode == 34)
			{
				_currentRequestCode = requestCode;
				_receiptPictureAdd.Visibility = ViewStates.Invisible;
				// Code 34 uses the path stored earlier in _photoAbsolutePath. The attachment type
				// follows the container, and InvalidateOptionsMenu makes the menus recompute OCR
				// and share state for the new image.
				PrepareImageAndAddToContent(_photoAbsolutePath, _containerType == CustomFieldContainerType.EXPENSE_RECORD ? Content.AttachmentType.RECEIPT_VERIFICATION : Content.AttachmentType.RECEIPT, true, true, true);
				_receiptWebView.LoadUrl("file://" + _photoAbsolutePath);
				_receiptWebView.Visibility = ViewStates.Visible;
				InvalidateOptionsMenu();
			}
			else if (resultCode == Result.Ok && requestCode == 10)
			{
				_currentRequestCode = requestCode;
				_currentRequestData = data;
				_handleAddAttachment = true;
			}
			else if (resultCode == Result.Ok && requestCode == 6)
			{
				_currentRequestCode = requestCode;
				_receiptPictureAdd.Visibility = ViewStates.Invisible;
				Uri contentUri = data.Data;
				// Code 6 resolves a file path from the returned content URI. When ResolveImagePath
				// returns false, no image is added or shown, although the add-picture view stays
				// hidden.
				string path = ImageUtils.GetPathToImage(contentUri, this);
				if (Helpers.ResolveImagePath(this, contentUri, ref path, "image/jpg"))
				{
					_photoAbsolutePath = path;
					PrepareImageAndAddToContent(path, _containerType == CustomFieldContainerType.EXPENSE_RECORD ? Content.AttachmentType.RECEIPT_VERIFICATION : Content.AttachmentType.RECEIPT, true, true, false);
					_receiptWebView.LoadUrl("file://" + path);
					_receiptWebView.Visibility = ViewStates.Visible;
					InvalidateOptionsMenu();
				}
			}
			else if (resultCode == Result.Ok && requestCode == 11)
			{
				_currentRequestCode = requestCode;
				_currentRequestData = data;
				_handleAddAttachment = true;
			}
			else if (requestCode == 35)
			{
				// Code 35 rechecks permissions whatever the result code is.
				InitializePermissions();
			}
			else if (resultCode == Result.Ok && requestCode == 36)
			{
				// Code 36 marks the form dirty and loads the external receipt only when an id is
				// returned.
				var receiptId = data.GetStringExtra("param_receipt_id");
				if (!string.IsNullOrEmpty(receiptId))
				{
					_isDirty = true;
					InvalidateOptionsMenu();
					CoreFacade.Instance.LoadExternalReceipt(receiptId, "torrolix", false);
				}
			}
			else if (resultCode == Result.Ok && requestCode == 38)
			{
				var categoryId = data.GetStringExtra("param_category_id");
				// Code 38 passes _record by reference so the category change can replace it. A
				// null category leaves the form untouched; otherwise the category field and
				// representations are updated and the form is rebuilt.
				var category = CoreFacade.Instance.ChangeExpenseCategory(ref _record, categoryId);
				if (category != null)
				{
					_category = category;
					_categoryId = category.Id;
					CoreFacade.Instance.SetValue(_categoryFieldDefinition, _categoryId);
					SetupCustomRepresentations(category);
					SetupRepresentation(category);

					SetDirty();

					_views.Clear();
					InitUI();
				}
			}
			else if (resultCode == Result.Ok && requestCode == 1 && data != null)
			{
				// Code 1: a non-Foursquare store clears the receipt's stored icon, identifier and
				// name, while a Foursquare store only becomes the current store. Without a
				// parcelable, a store id loads the store only when it differs from the current one
				// or there is none, then copies every tag of every tag group onto the receipt.
				var storeParcelable = data.GetParcelableExtra("param_store_parcelable") as StoreParcelable;
				if (storeParcelable != null && storeParcelable.Store.Type != StoreType.FOURSQUARE)
				{
					_currentStore = storeParcelable.Store;
					_receipt.StoreIconUrl = "";
					_receipt.StoreIdentifier = "";
					_receipt.StoreName = "";
				}
				else if (storeParcelable != null && storeParcelable.Store.Type == StoreType.FOURSQUARE)
				{
					_currentStore = storeParcelable.Store;
				}
				else
				{
					var storeId = data.GetStringExtra("param_selected_store");
					if (storeId != null)
					{
						if (_currentStore != null && _currentStore.Id != storeId || _currentStore == null)
						{
							_currentStore = CoreFacade.Instance.GetStore(storeId);
							if (_currentStore != null)
							{
								foreach (var group in _currentStore.TagGroups)
								{
									foreach (var tag in group.Tags)
									{
										_receipt.AddTag(tag, group.Id);
									}
								}
							}
						}
					}
				}
				// The form is marked dirty and rebuilt even when neither a parcelable nor a store
				// id came back.
				SetDirty();
				_isDirty = true;
				_views.Clear();
				InitUI();
			}
			else if (resultCode == Result.Ok && requestCode == 14)
			{
				// Code 14 keeps an existing dirty flag and otherwise takes param_object_changed.
				// Tags are copied from the shared _app.ReceiptToChange only when dirty, but that
				// object is cleared in either case.
				if (!_isDirty)
				{
					_isDirty = data.GetBooleanExtra("param_object_changed", false);
				}
				if (_isDirty)
				{
					_receipt.Tags = _app.ReceiptToChange.Tags;
					_receipt.TagGroups = _app.ReceiptToChange.TagGroups;
					_receipt.TagsToRemove = _app.ReceiptToChange.TagsToRemove;
					SetDirty();

					_views.Clear();
					InitUI();
				}
				_app.ReceiptToChange = null;
			}
			else if (resultCode == Result.Ok && requestCode == 39)
			{
				var expenseRecordId = data.GetStringExtra("param_expense_record_id");
				if (expenseRecordId != null)
				{
					// Code 39 replaces the record with the selected one, flags it as newly
					// received, and reruns the screen setup with no saved state.
					_record = (await CoreFacade.Instance.GetExpenseRecordAsync(expenseRecordId)).Record;
					_newRecordReceived = true;
					OnCreateInternal(null);
				}
				else
				{
					Toast.MakeText(this, "Unable to continue, recordid was null", ToastLength.Long).Show();
				}
			}
			// base is called for every request code, handled or not.
			base.OnActivityResult(requestCode, resultCode, data);
		}

		public override void OnBackPressed()
		{
			// An open attachment preview takes priority, and closing it keeps the activity open.
			if (_attachmentPreviewWebView.InPreview())
			{
				_attachmentPreviewWebView.Close();
			}
			else if (_isDirty)
			{
				Helpers.HideSoftKeyboard(this);
				var dialogHelper = new DialogHelper(SupportFragmentManager, this);
				dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
					StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
					{
						switch (result.Result)
						{
							case DialogHelper.DialogResult.OK:

								// Runs only when no expense report transaction is active. Walking
								// backwards keeps indexes valid while items are removed. Content
								// with a negative identifier is temporary: its file is deleted and
								// the item is removed. Every receipt-verification item also loses
								// its Data and FileName.
								if (_record != null && _record.ReceiptVerification != null &&
									_record.ReceiptVerification.Content != null && !CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
								{
									for (int i = _record.ReceiptVerification.Content.Count - 1; i >= 0; i--)
									{
										var content = _record.ReceiptVerification.Content[i];
										if (content.Identifier < 0)
										{
											try
											{
												var file = new File(content.FileName);
												if (file.Exists())
													file.Delete();
											}
											catch (System.Exception)
											{
												Core.Utilities.WriteLine("Unable to delete temporary content file {0}", content.FileName);
											}
											_record.ReceiptVerification.Content.Remove(content);
										}
										if (content.Type == Content.AttachmentType.RECEIPT_VERIFICATION)
										{
											content.Data = null;
											content.FileName = null;
										}
									}
								}
								if (_record != null && _record.Representation != null && _record.Representation.Guests != null)
								{
									// Guests with identifier 0 are removed, again walking
									// backwards so RemoveAt does not skip entries.
									for (int i = _record.Representation.Guests.Count - 1; i >= 0; i--)
									{
										if (_record.Representation.Guests[i].Identifier == 0)
										{
											_record.Representation.Guests.RemoveAt(i);
										}
									}
								}
								if(_ocrCancellationTokenSource != null)
								{
									_ocrCancellationTokenSource.Cancel();
								}
								// Discarding stops any OCR run, cancels the expense record
								// transaction and reports Canceled to the caller.
								CoreFacade.Instance.ExpenseReportTransaction.CancelExpenseRecordTransaction();
								SetResult(Result.Canceled);
								Finish();
								break;
						}
					});
			}
			else
			{
				Helpers.HideSoftKeyboard(this);

				if (_ocrCancellationTokenSource != null)
					StopOCR();

				// With no unsaved changes and no active transaction, every verification content
				// file that has a name is deleted from disk.
				if (!CoreFacade.Instance.ExpenseReportTransaction.InTransaction && _record != null && _record.ReceiptVerification != null &&
				_record.ReceiptVerification.Content != null)
				{
					foreach (var content in _record.ReceiptVerification.Content)
					{
						if (!string.IsNullOrEmpty(content.FileName))
						{
							var file = new File(content.FileName);
							if (file.Exists())
								file.Delete();
						}
					}
				}

				if (_receipt != null && _containerType == CustomFieldContainerType.RECEIPT)
				{
					// !_isDirty always holds in this branch. An existing receipt still marked NEW
					// is switched to NORMAL and saved, and the caller gets Ok with its id.
					// Otherwise the result is Canceled, and for expense records no result is set.
					if (!_newExpense && !_isDirty && _receipt.Status == StatusType.NEW)
					{
						_receipt.Status = StatusType.NORMAL;
						CoreFacade.Instance.UpdateReceipt(_receipt, true);
						var intent = new Intent();
						intent.PutExtra("param_receipt_changed", true);
						intent.PutExtra("param_receipt_id", _receipt.Id);
						intent.PutExtra("param_receipt_new", _newExpense);
						SetResult(Result.Ok, intent);
					}
					else
					{
						SetResult(Result.Canceled);
					}
				}
				Finish();
				base.OnBackPressed();
			}
		}

		/// <summary>
		/// Reads the current grants. The all-permissions flag needs both camera and storage, so
		/// granting camera alone leaves it false.
		/// </summary>
		private void InitializePermissions()
		{
			var hasCameraPermission = Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.Camera);
			var hasStoragePermission = Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage);
			_hasAllRequiredPermissions = (hasCameraPermission == Permission.Granted && hasStoragePermission == Permission.Granted);
			_hasStoragePermission = hasStoragePermission == Permission.Granted;
			_hasCameraPermission = hasCameraPermission == Permission.Granted;
		}
	}
}
