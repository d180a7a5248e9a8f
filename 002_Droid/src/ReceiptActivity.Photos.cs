/*
 * Handles the image side of the receipt screen: running OCR on a receipt image and copying its
 * suggestions into the receipt or expense record, offering a source dialog for main images and
 * attachments, launching the camera screens, and showing a newly loaded receipt. StartOCR and
 * StopOCR share _ocrCancellationTokenSource: StopOCR acts only while it is non-null, and StartOCR
 * clears it once OCR ends. Before each StartActivityForResult the code sets _photoAbsolutePath and
 * usually _currentRequestCode with the same code it passes, for the result handling to read. After
 * data changes, _views is cleared and InitUI rebuilds the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Support.V7.App;
using Android.Text;
using Android.Text.Style;
using Android.Widget;
using Android.Support.Design.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
	{
		/// <summary>
		/// Runs OCR on one content item in the background, then writes the suggested store and
		/// category into _receipt or _record and rebuilds the form. The outer await ends once the
		/// async lambda returns its inner task, so StartOCR itself does not wait for the OCR to
		/// finish.
		/// </summary>
		private async void StartOCR (Content content, bool overrideSettings = false, bool ignorePopulatedFields = true, bool autoScan = true)
		{
			// With a card transaction attached, populated fields are not protected, so OCR results
			// may overwrite values already filled in.
			if (_record?.ReceiptVerification.CardTransaction != null) {
				ignorePopulatedFields = false;
			}

			bool shouldStartOcr = CoreFacade.Instance.ShouldStartOCR (ignorePopulatedFields, autoScan);

			// OCR runs only when there is content and either the caller overrides the settings or
			// the core settings allow it for these flags.
			if (content == null || !(overrideSettings || shouldStartOcr)) {
				return;
			}

			// The single space is a placeholder that the ImageSpan replaces with the analyzing
			// icon; the three spaces that follow separate the icon from the text.
			var message = new SpannableStringBuilder ();
			message.Append (" ");
			message.SetSpan (new ImageSpan (this, Resource.Drawable.ic_ocr_analyzing), message.Length () - 1, message.Length (), 0);
			message.Append ("   ");
			message.Append (StringResourceAccessor.GetString ("OCR_ANALYZING_RECEIPT"));

			// The snackbar stays until dismissed, and its STOP action calls StopOCR, which cancels
			// the token created below.
			_snackBarOCRScanning = new Helpers.SKSnackBar (_slidingPanel, message, StringResourceAccessor.GetString ("STOP"), view => StopOCR (), Helpers.SKSnackBar.Length.INDEFINITE, true, true);

			// The lambda is scheduled on the current synchronization context, so its code,
			// including the later UI and field updates, runs on the caller's context rather than a
			// pool thread.
			await Task.Factory.StartNew<Task> (async () => {
				OCRResponse response = null;

				// Created before the menu is refreshed, so StopOCR and the options menu see an OCR
				// in progress.
				_ocrCancellationTokenSource = new CancellationTokenSource ();

				Helpers.SafeRunOnUiThread (this, () => InvalidateOptionsMenu ());

				try {
					byte[] imageBytes = null;

					// Image bytes come from base64 Data when present; otherwise a temporary
					// Content with only the file name is filled by PrepareContentDataBeforeSave,
					// so the caller's content does not receive the Data. If both are empty,
					// imageBytes stays null and is still sent.
					if (!string.IsNullOrEmpty (content.Data)) {
						imageBytes = Convert.FromBase64String (content.Data);
					} else {
						var contentTemp = new Content { FileName = content.FileName };
						await PrepareContentDataBeforeSave (contentTemp, false);
						if (!string.IsNullOrEmpty (contentTemp.Data)) {
							imageBytes = Convert.FromBase64String (contentTemp.Data);
						}
						// Drops the base64 string once it has been decoded.
						contentTemp.Data = null;
					}

					Utilities.WriteLine ("Starting OCR");

					// Races the OCR call against a 60 second delay; whichever finishes first
					// decides the outcome.
					Task timeoutTask = Task.Delay (TimeSpan.FromSeconds (60));
					// Expense records are identified by their ReceiptVerification id, plain
					// receipts by the receipt id.
					Task<OCRResponse> ocrTask = Helpers.WithWaitCancellation (
						CoreFacade.Instance.GetOCRResponse (imageBytes,
							_containerType == CustomFieldContainerType.EXPENSE_RECORD ? _record.ReceiptVerification.Id : _receipt.Id,
							"swe", null, _categoryId, _organizationId),
						_ocrCancellationTokenSource.Token);

					// On timeout the core OCR is stopped and response stays null, so nothing on
					// the receipt or record changes.
					if (await Task.WhenAny (timeoutTask, ocrTask) == timeoutTask) {
						Utilities.WriteLine ("OCR timeout");
						CoreFacade.Instance.StopOCR ();
					} else {
						response = await ocrTask;
					}

					// Cleared after either outcome, so a later StopOCR does nothing.
					_ocrCancellationTokenSource = null;

					Helpers.SafeRunOnUiThread (this, () => {
						_snackBarOCRScanning.Dismiss ();
						InvalidateOptionsMenu ();
					});

					if (response != null) {
						Utilities.WriteLine ("Got OCR response");

						// For receipts the whole store is copied; expense records take only
						// connected stores, and any other store type clears the shown store name.
						if (response.Suggestions != null && response.Suggestions.Store != null) {
							Store store = response.Suggestions.Store;

							if (_containerType == CustomFieldContainerType.RECEIPT) {
								_receipt.Store = store;
								_receipt.StoreName = store.Name;
								_receipt.Location = store.StoreLocation;
								_receipt.StoreIdentifier = store.Id;
							} else if (_containerType == CustomFieldContainerType.EXPENSE_RECORD) {
								if (store.Type == StoreType.CONNECTED) {
									_record.ReceiptVerification.StoreNameFromStoreId = store.Name;
									_record.ReceiptVerification.StoreIconUrl = store.StoreLogoUrl;
									_record.ReceiptVerification.StoreId = store.StoreId;

									UpdateStoreName ();
								} else {
									ClearStoreName ();
								}
							}
						} else if (_containerType == CustomFieldContainerType.RECEIPT) {
							_receipt.Store = null;
							_receipt.StoreName = null;
							_receipt.Location = null;
							_receipt.StoreIdentifier = null;
						}

						if (response.Suggestions != null) {
							if (response.Suggestions.Categories != null && response.Suggestions.Categories.Count > 0 &&
								_containerType == CustomFieldContainerType.EXPENSE_RECORD) {
								_suggestedCategories = response.Suggestions.Categories;
								// An explicit CategoryId wins; otherwise the first suggestion is
								// used, e.g. CategoryId null with categories [A, B] picks A.
								_category = CoreFacade.Instance.GetExpenseCategory (response.Suggestions.CategoryId ?? response.Suggestions.Categories[0].Id);

								if (_category != null) {
									// The record is passed by ref, so _record may be replaced; the
									// custom field views are rebuilt only when a changed category
									// is returned.
									ExpenseCategory changedCategory = CoreFacade.Instance.ChangeExpenseCategory (ref _record, _category.Id);
									// Writes the chosen id back into the response so that
									// LoadFromOCRResponse works with the same category.
									response.Suggestions.CategoryId = _category.Id;
									_categoryId = _category.Id;

									if (changedCategory != null) {
										SetupCustomRepresentations (changedCategory);
										SetupRepresentation (changedCategory);
									}
								}
							}

							CoreFacade.Instance.LoadFromOCRResponse (response, ignorePopulatedFields);
						}

						SetDirty ();

						// Old view references are discarded before InitUI recreates every field
						// view from the updated data.
						_views.Clear ();
						InitUI ();

						// Gives focus back to the field that was being edited and puts the cursor
						// after its text; the 100 ms delay lets the rebuilt layout attach first.
						if (_activeDefinition != null) {
							if (_views.ContainsKey (_activeDefinition.Id)) {
								var view = (View)_views[_activeDefinition.Id];
								var tag = view?.Tag as CustomFieldDefinitionTag;
								var til = tag?.SubView as TextInputLayout;

								if (til != null) {
									til.PostDelayed (() => til.RequestFocus (), 100);
									til.PostDelayed (() => til.EditText.SetSelection (til.EditText.Text.Length), 100);
								}
							}

							_activeDefinition = null;
						}

						// Keeps the response on the content so its result travels with the image.
						content.OcrResultId = response.Id;
						content.OcrResult = response;
					}
				} catch (Exception ex) {
					// Only the exact Android.OS.OperationCanceledException type counts as a user
					// cancel; every other exception also stops the core OCR and clears the token
					// source.
					if (ex.GetType () != typeof (Android.OS.OperationCanceledException)) {
						StopOCR ();
					}

					Helpers.SafeRunOnUiThread (this, () => {
						_snackBarOCRScanning.Dismiss ();
						InvalidateOptionsMenu ();
					});

					if (ex is Android.OS.OperationCanceledException) {
						Utilities.WriteLine ("OCR canceled");
						return;
					}

					Utilities.WriteLine ("OCR failed");
				}
			}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext ());
		}

		/// <summary>
		/// Stops the core OCR and cancels the token passed to WithWaitCancellation; does nothing if
		/// no OCR token is active.
		/// </summary>
		private void StopOCR ()
		{
			if (_ocrCancellationTokenSource != null) {
				CoreFacade.Instance.StopOCR ();
				_ocrCancellationTokenSource.Cancel ();
				_ocrCancellationTokenSource = null;
			}
		}

		/// <summary>
		/// Joins the receipt's tag names with ", ", skipping tags marked for deletion; tags A, B
		/// (to delete), C give "A, C", and no tags give "".
		/// </summary>
		private string GetTagNames ()
		{
			string tagNames = "";

			if (_receipt.Tags != null) {
				foreach (var tag in _receipt.Tags) {
					if (_receipt.TagIsToBeDeleted (tag.Id)) {
						continue;
					}

					if (string.IsNullOrEmpty (tagNames)) {
						tagNames += tag.Name;
					} else {
						tagNames = tagNames + ", " + tag.Name;
					}
				}
			}

			return tagNames;
		}

		/// <summary>
		/// Builds the source or operation list for the given attachment type and runs the choice.
		/// Each index variable holds the list position of its option, and -1 means that option is
		/// not offered, since a chosen position is never -1.
		/// </summary>
		protected void PictureSelected (Content.AttachmentType type)
		{
			// Forces a full blocking collection before image work starts.
			GC.Collect (GC.MaxGeneration, GCCollectionMode.Forced, true);

			string[] options = null;
			int selectedOption = 0;
			int takePhotoSelection = -1;
			int selectImageSelection = -1;
			int deleteAttachmentSelection = -1;
			int changeDescriptionSelection = -1;
			int getFromOngoingExpensesSelection = -1;

			bool isFtg = _expenseReport != null && _expenseReport.IsFtg;
			string fetchFromOngoingExpenses = StringResourceAccessor.GetString ("FETCH_FROM_ONGOING_EXPENSES");

			bool hasAttachment = false;
			// An attachment counts as present if it has a bitmap or a share URL.
			if (_currentAttachmentHolder != null) {
				hasAttachment = _currentAttachmentHolder.Bitmap != null || !string.IsNullOrEmpty (_currentAttachmentHolder.Content.ShareUrl);
			}

			// Attachments need at least one of camera or storage permission; with neither, only
			// the permissions dialog is shown.
			if (!_hasCameraPermission && !_hasStoragePermission && type == Content.AttachmentType.ATTACHMENT) {
				Helpers.ShowLackOfPermissionsDialog (this, StringResourceAccessor.GetString ("PERMISSIONS_REQUIRED_TEXT_STORAGE_AND_CAMERA"), false);
				return;
			}

			string title = StringResourceAccessor.GetString ("SELECT_SOURCE");
			string takePhoto = StringResourceAccessor.GetString ("TAKE_PHOTO");
			string chooseFromLibrary = StringResourceAccessor.GetString ("CHOOSE_FROM_LIBRARY");
			string deleteAttachment = StringResourceAccessor.GetString ("DELETE_ATTACHMENT");
			string editDescription = StringResourceAccessor.GetString ("EDIT_DESCRIPTION");

			if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
				bool canAddMainImage = true;

				var mainImageType = _containerType == CustomFieldContainerType.RECEIPT ? Content.AttachmentType.RECEIPT : Content.AttachmentType.RECEIPT_VERIFICATION;
				List<Content> contents = _containerType == CustomFieldContainerType.RECEIPT ? _receipt.Content : _record.ReceiptVerification.Content;

				// A main image that was not customer created blocks adding another.
				// SingleOrDefault expects at most one main image and throws if there are more.
				if (contents != null) {
					Content mainImage = contents.SingleOrDefault (c => c.Type == mainImageType);
					if (mainImage != null && !mainImage.IsCustomerCreated) {
						canAddMainImage = false;
					}
				}

				// With camera and storage, photo and library are offered, plus fetching from
				// ongoing expenses when isFtg is set, or for an expense record that has a card
				// transaction.
				if (canAddMainImage && _hasCamera && _hasCameraPermission && _hasStoragePermission) {
					if (_containerType == CustomFieldContainerType.RECEIPT) {
						if (!isFtg) {
							options = new string[] { takePhoto, chooseFromLibrary };
						} else {
							options = new string[] { takePhoto, chooseFromLibrary, fetchFromOngoingExpenses };
							getFromOngoingExpensesSelection = 2;
						}
					} else if (!isFtg && _record.ReceiptVerification.CardTransaction == null) {
						options = new string[] { takePhoto, chooseFromLibrary };
					} else {
						options = new string[] { takePhoto, chooseFromLibrary, fetchFromOngoingExpenses };
						getFromOngoingExpensesSelection = 2;
					}
					takePhotoSelection = 0;
					selectImageSelection = 1;
				} else if (canAddMainImage && _hasCamera && _hasCameraPermission) {
					if (_containerType == CustomFieldContainerType.RECEIPT && isFtg) {
						options = new string[] { takePhoto, fetchFromOngoingExpenses };
						getFromOngoingExpensesSelection = 1;
					} else {
						options = new string[] { takePhoto };
					}
					takePhotoSelection = 0;
				} else if (canAddMainImage && _hasStoragePermission) {
					if (isFtg) {
						options = new string[] { chooseFromLibrary, fetchFromOngoingExpenses };
						getFromOngoingExpensesSelection = 1;
					} else {
						options = new string[] { chooseFromLibrary };
					}
					selectImageSelection = 0;
				} else if (isFtg) {
					options = new string[] { fetchFromOngoingExpenses };
					getFromOngoingExpensesSelection = 0;
				} else if (_containerType == CustomFieldContainerType.RECEIPT) {
					options = new string[0];
				}
			} else if (type == Content.AttachmentType.ATTACHMENT) {
				// Delete and edit description appear only when an attachment exists, except
				// without camera and storage, where they are the only entries. For example, camera
				// without storage plus an attachment gives {photo, delete, edit}, so choice 1
				// deletes.
				if (_hasCamera && _hasCameraPermission && _hasStoragePermission) {
					if (hasAttachment) {
						options = new string[] { takePhoto, chooseFromLibrary, deleteAttachment, editDescription };
						takePhotoSelection = 0;
						selectImageSelection = 1;
						deleteAttachmentSelection = 2;
						changeDescriptionSelection = 3;
					} else {
						options = new string[] { takePhoto, chooseFromLibrary };
						takePhotoSelection = 0;
						selectImageSelection = 1;
					}
				} else if (_hasCamera && _hasCameraPermission) {
					if (hasAttachment) {
						options = new string[] { takePhoto, deleteAttachment, editDescription };
						takePhotoSelection = 0;
						deleteAttachmentSelection = 1;
						changeDescriptionSelection = 2;
					} else {
						options = new string[] { takePhoto };
						takePhotoSelection = 0;
					}
				} else if (_hasStoragePermission) {
					if (hasAttachment) {
						options = new string[] { chooseFromLibrary, deleteAttachment, editDescription };
						selectImageSelection = 0;
						deleteAttachmentSelection = 1;
						changeDescriptionSelection = 2;
					} else {
						options = new string[] { chooseFromLibrary };
						selectImageSelection = 0;
					}
				} else {
					options = new string[] { deleteAttachment, editDescription };
					deleteAttachmentSelection = 0;
					changeDescriptionSelection = 1;
				}

				title = StringResourceAccessor.GetString ("SELECT_OPERATION");
			}

			new DialogHelper (SupportFragmentManager, null, null).AskForOption (title, options, selectedOption, result => {
				// Any result other than 0 ends the flow without acting.
				if (result.Result != 0) {
					return;
				}

				if (result.Selected == takePhotoSelection) {
					StartPhotoActivity (type);
				} else if (result.Selected == selectImageSelection) {
					// Library picks use a chooser for any image type; the request code differs by
					// type so results can be told apart.
					var intent = new Intent ();
					intent.SetType ("image/*");
					intent.SetAction (Intent.ActionGetContent);

					if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
						_currentRequestCode = 6;
						StartActivityForResult (Intent.CreateChooser (intent, StringResourceAccessor.GetString ("CHOOSE_IMAGE")), 6);
					} else if (type == Content.AttachmentType.ATTACHMENT) {
						_currentRequestCode = 11;
						StartActivityForResult (Intent.CreateChooser (intent, StringResourceAccessor.GetString ("CHOOSE_IMAGE")), 11);
					}
				} else if (result.Selected == deleteAttachmentSelection && type == Content.AttachmentType.ATTACHMENT) {
					new DialogHelper (SupportFragmentManager, this, null).AskForConfirmation (StringResourceAccessor.GetString ("DELETE_ATTACHMENT"),
						StringResourceAccessor.GetString ("CONFIRM_REMOVE_ATTACHMENT"),
						StringResourceAccessor.GetString ("YES"),
						StringResourceAccessor.GetString ("NO"), resultDelete => {
							if (resultDelete.Result != 0) {
								return;
							}

							// Attachments with a positive Identifier are flagged with Delete
							// instead of being removed; the others are taken out of the owning
							// content list.
							if (_currentAttachmentHolder.Content.Identifier > 0) {
								_currentAttachmentHolder.Content.Delete = true;
							} else if (_containerType == CustomFieldContainerType.EXPENSE_RECORD) {
								_record.ReceiptVerification.Content.Remove (_currentAttachmentHolder.Content);
							} else {
								_receipt.Content.Remove (_currentAttachmentHolder.Content);
							}

							// Resets the grid position and clears the grid so InitUI can lay the
							// attachments out again from the first cell.
							_currentAttachmentRow = 0;
							_currentAttachmentCol = 0;
							_gridLayout.RemoveAllViews ();
							_currentAttachmentHolder = null;

							_views.Clear ();
							InitUI ();
							SetDirty ();
						});
				} else if (result.Selected == changeDescriptionSelection) {
					new DialogHelper (SupportFragmentManager, this, null).EditValue (StringResourceAccessor.GetString ("EDIT_DESCRIPTION"),
						_currentAttachmentHolder.Content.Description, false, false, false,
						StringResourceAccessor.GetString ("DESCRIPTION"), resultChange => {
							// A result of 0 saves the new description to the content and to the
							// attachment's text view.
							if (resultChange.Result == 0) {
								_currentAttachmentHolder.Content.Description = resultChange.Value1;
								_currentAttachmentHolder.TextView.Text = resultChange.Value1;
							}
						}, null);
				} else if (result.Selected == getFromOngoingExpensesSelection) {
					// Opens the ongoing expense list for the organization, passing the record id
					// and card transaction id when they exist.
					var intent = new Intent (this, typeof (TransactionExpenseListActivity));
					_currentRequestCode = 39;
					intent.PutExtra ("param_organization_id", _organizationId);
					if (_record != null) {
						intent.PutExtra ("param_expense_record_id", _record.Id);
						if (_record.ReceiptVerification.CardTransaction != null) {
							intent.PutExtra ("param_transaction_id", _record.ReceiptVerification.CardTransaction.Id);
						}
					}
					StartActivityForResult (intent, 39);
				}
			}, true);
		}

		/// <summary>
		/// Replaces the shown receipt: records whether it is customer created, looks up its store,
		/// lets the core prepare it, rebuilds the form, and shows its RECEIPT content, which is
		/// null if none exists.
		/// </summary>
		private void DisplayNewReceipt (Receipt receipt)
		{
			_isCustomerCreated = receipt.IsCustomerCreated;
			_currentStore = CoreFacade.Instance.GetStore (receipt.StoreIdentifier);

			CoreFacade.Instance.PrepareReceipt (receipt);

			_views.Clear ();
			InitUI ();

			Content receiptContent = receipt.Content.Find (c => c.Type == Content.AttachmentType.RECEIPT);
			DisplayReceiptContent (receiptContent);
		}

		/// <summary>
		/// When _useOldPhotoActivity is set, the portrait photo screen is started directly;
		/// otherwise the hint dialog is shown first unless the user chose not to see it again.
		/// </summary>
		private void StartPhotoActivity (Content.AttachmentType type)
		{
			if (_useOldPhotoActivity) {
				var intent = new Intent (this, typeof (TakePhotoActivityPortrait));

				// Photos go into a folder under the app's internal files directory, created on
				// first use.
				var picturesDir = new Java.IO.File (ApplicationContext.FilesDir, "SparaKvittotPictures");
				if (!picturesDir.Exists ()) {
					picturesDir.Mkdirs ();
				}

				string fileName = "";
				if (type == Content.AttachmentType.ATTACHMENT) {
					// A new GUID makes each file name unique; the prefix tells attachments from
					// main images.
					fileName = string.Format ("ATT{0}.jpg", Guid.NewGuid ());
				} else if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
					fileName = string.Format ("MAIN{0}.jpg", Guid.NewGuid ());
				}

				var photoFile = new Java.IO.File (picturesDir, fileName);
				// Any existing file at that path is deleted so the camera screen starts with no
				// file there.
				if (photoFile.Exists ()) {
					photoFile.Delete ();
				}

				// Stored so the result handling can find the file the camera screen writes to the
				// "output" path.
				_photoAbsolutePath = photoFile.AbsolutePath;

				intent.PutExtra ("param_long_photo", true);
				intent.PutExtra ("output", _photoAbsolutePath);

				if (_containerType == CustomFieldContainerType.EXPENSE_RECORD && !string.IsNullOrEmpty (_record.ReceiptVerification.VerificationNumber)) {
					intent.PutExtra ("param_verification_number", _record.ReceiptVerification.VerificationNumber);
				}

				photoFile.Dispose ();

				if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
					_currentRequestCode = 34;
					StartActivityForResult (intent, 34);
				} else if (type == Content.AttachmentType.ATTACHMENT) {
					_currentRequestCode = 10;
					StartActivityForResult (intent, 10);
				}
				return;
			}

			if (ApplicationPreferencesFactory.Preferences (this).GetBoolean ("DONT_SHOW_ONCE_DIALOG")) {
				ShowNewPhotoActivity (type);
				return;
			}

			// The new camera screen opens only after Close is pressed; a checked box first saves
			// the preference that skips this hint from then on.
			var builder = new AlertDialog.Builder (this);
			View dialogView = LayoutInflater.Inflate (Resource.Layout.dialog_photo_hint, null);

			var dontShowAgain = dialogView.FindViewById<CheckBox> (Resource.Id.cbDontShowAgain);
			dontShowAgain.SetText (StringResourceAccessor.GetString ("DONT_SHOW_MESSAGE_AGAIN"), TextView.BufferType.Normal);

			builder.SetView (dialogView);
			builder.SetTitle (StringResourceAccessor.GetString ("NEWS_TITLE"));
			builder.SetMessage (Html.FromHtml (StringResourceAccessor.GetString ("SHOW_CROP_CAMERA_VIEW_FIRST_VISIT_MESSAGE")));
			builder.SetPositiveButton (StringResourceAccessor.GetString ("CLOSE"), (sender, e) => {
				if (dontShowAgain.Checked) {
					ApplicationPreferencesFactory.Preferences (this).PutBoolean ("DONT_SHOW_ONCE_DIALOG", true).Apply ();
				}
				ShowNewPhotoActivity (type);
			});
			builder.Show ();
		}

		/// <summary>
		/// Starts TakePhotoOpenCVActivity with the same output file setup as the old path; main
		/// images use request code 34 and every other type uses 10.
		/// </summary>
		private void ShowNewPhotoActivity (Content.AttachmentType type)
		{
			var intent = new Intent (this, typeof (TakePhotoOpenCVActivity));

			string fileName = "";
			if (type == Content.AttachmentType.ATTACHMENT) {
				fileName = string.Format ("ATT{0}.jpg", Guid.NewGuid ());
			} else if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
				fileName = string.Format ("MAIN{0}.jpg", Guid.NewGuid ());
			}

			var picturesDir = new Java.IO.File (ApplicationContext.FilesDir, "SparaKvittotPictures");
			if (!picturesDir.Exists ()) {
				picturesDir.Mkdirs ();
			}

			var photoFile = new Java.IO.File (picturesDir, fileName);
			if (photoFile.Exists ()) {
				photoFile.Delete ();
			}

			_photoAbsolutePath = photoFile.AbsolutePath;

			intent.PutExtra ("param_long_photo", true);
			intent.PutExtra ("output", _photoAbsolutePath);

			if (_containerType == CustomFieldContainerType.EXPENSE_RECORD && !string.IsNullOrEmpty (_record.ReceiptVerification.VerificationNumber)) {
				intent.PutExtra ("param_verification_number", _record.ReceiptVerification.VerificationNumber);
			}

			photoFile.Dispose ();

			if (type == Content.AttachmentType.RECEIPT_VERIFICATION) {
				StartActivityForResult (intent, 34);
				return;
			}

			StartActivityForResult (intent, 10);
		}

		/// <summary>
		/// Frees the bitmap's native pixel memory with Recycle and then releases the managed
		/// wrapper; null is ignored.
		/// </summary>
		private void DisposeBitmap (Bitmap bmp)
		{
			if (bmp != null) {
				bmp.Recycle ();
				bmp.Dispose ();
			}
		}
	}
}
