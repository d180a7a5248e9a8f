/*
 * Manages the editable parts of a receipt record: guest rows for representation expenses,
 * representation types, the chosen expense report, the grid of attachment tiles, pre-save
 * validation and linking a receipt by code and amount. User edits are written straight into
 * `_record`, or into objects it holds, and then flagged as unsaved through `SetDirty`. Attachment
 * tiles share the grid column and row counters and a descending id counter, so the position and id
 * a tile gets depend on the order tiles are created. The representation setup fills
 * `_customRepresentationTypes`, which the default-representation builder and the type-index lookup
 * then read, so it has to run before them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Globalization;
using System.IO;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Support.Design.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;
using Android.Text;
using Java.IO;


namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity : BaseAppcompatActivity, com.torrolix.mobile.core.jint.IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
	{
		/// <summary>
		/// Keeps the report, shows its name in the field and writes its id both onto the record and
		/// through CoreFacade as the custom field's value, so the two stay in step.
		/// </summary>
		private void SetExpenseReport(ExpenseReport report, TextInputLayout til, CustomFieldDefinition def)
		{
			_expenseReport = report;
			((TextView)til.EditText).Text = _expenseReport.Name;
			_record.ExpenseReportId = _expenseReport.Id;
			CoreFacade.Instance.SetValue(def, _expenseReport.Id);
			SetDirty();
		}

		/// <summary>
		/// Wraps name and company in a new Guest and passes isNew true, so the guest is appended to
		/// the record's guest list before its row is drawn.
		/// </summary>
		protected void AddGuest(string name, string company, LinearLayout guestListView, CustomFieldDefinition def)
		{
			Guest guest = new Guest();
			guest.Company = company;
			guest.Name = name;

			AddGuest(guest, guestListView, def, true);
		}

		/// <summary>
		/// Draws one editable guest row and appends it to guestListView; with isNew false the guest
		/// is only drawn, not added, so it must already be in the record's list.
		/// </summary>
		protected void AddGuest(Guest guest, LinearLayout guestListView, CustomFieldDefinition def, bool isNew)
		{
			// Creates the Representation and its Guests list when either is missing, because the
			// add below and the delete handler both use the list.
			if (_record.Representation == null)
			{
				_record.Representation = new Representation();
				_record.Representation.Guests = new List<Guest>();
			}
			else if (_record.Representation.Guests == null)
				_record.Representation.Guests = new List<Guest>();
			
			if (isNew)
				_record.Representation.Guests.Add(guest);

			View gViewName = LayoutInflater.Inflate(Resource.Layout.GuestRow, null);
			TextInputLayout tilName = gViewName.FindViewById<TextInputLayout>(Resource.Id.tilName);
			tilName.Hint = StringResourceAccessor.GetString("NAME");
			Helpers.SetupBranding(tilName, _organization, this);
			AutoCompleteTextView actv = gViewName.FindViewById<AutoCompleteTextView>(Resource.Id.actv);
			// A threshold of 1 starts suggestions after the first typed character.
			actv.Threshold = 1;

			// Picked suggestions go to this activity's IOnItemClickListener implementation, which
			// can reach the row through the actv tag.
			actv.OnItemClickListener = this;


			// The search icon is drawn at the right end of the name field at 20dp square; touches
			// on the field go to this activity's OnTouch.
			Android.Graphics.Drawables.Drawable search = Resources.GetDrawable(Resource.Drawable.search_grey_24);
			search.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20f, this), (int)ScreenMetrics.DpToPixels(20f, this));
			tilName.EditText.SetCompoundDrawables(null, null, search, null);

			tilName.EditText.SetOnTouchListener(this);

			((TextView)tilName.EditText).Text = guest.Name;
			TextInputLayout tilCompany = gViewName.FindViewById<TextInputLayout>(Resource.Id.tilCustomer);
			tilCompany.Hint = StringResourceAccessor.GetString("COMPANY");
			((TextView)tilCompany.EditText).Text = guest.Company;
			Helpers.SetupBranding(tilCompany, _organization, this);

			// A single tag object links the field definition, the guest, the company field and the
			// name field; the delete icon and name layout share it, so every handler here reaches
			// the same Guest instance.
			actv.Tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, Tag = new GuestHolder() { Guest = guest }, SubView = tilCompany, RootView = tilName };

			ImageView ivDeleteGuest = gViewName.FindViewById<ImageView>(Resource.Id.DeleteGuest);
			ivDeleteGuest.Tag = actv.Tag;
			tilName.Tag = actv.Tag;

			ivDeleteGuest.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.Delete, 0, 0));
			// A guest with a positive Identifier stays in the list with Delete set to true; a
			// guest with Identifier 0 or less is taken out of the list outright.
			ivDeleteGuest.Click += delegate(object senderDelete, EventArgs eDelete)
			{
                guestListView.RemoveView(gViewName);
				GuestHolder holder = (((CustomFieldDefinitionTag)actv.Tag).Tag as GuestHolder);
				if (holder.Guest.Identifier > 0)
				{
					holder.Guest.Delete = true;
				}
				else
					_record.Representation.Guests.Remove(holder.Guest);
				SetDirty();
			};

			// Each search result becomes a SearchItem whose Id is the guest name, whose Value
			// shows "name (company)" and whose RealValue is the company; for example, name Anna
			// and company Acme show as "Anna (Acme)". The list is also stored on the tag's
			// SearchItems, and a null result or an exception returns an empty list and leaves
			// SearchItems unchanged.
			var adapter = new SearchViewAdapter(this,
				async (string constraint, Java.Lang.Object tag) =>
				{
					try
					{
						List<SearchRepresentationGuestsResult> results = await CoreFacade.Instance.SearchRepresentationGuest(constraint, _record.OrganizationId);
						List<SearchItem> searchItems = new List<SearchItem>();
						if (results != null)
						{
							foreach (SearchRepresentationGuestsResult result in results)
							{
								SearchItem searchItem = new SearchItem();
								searchItem.Id = result.name;
								searchItem.Value = result.name + " (" + result.company + ")";
								searchItem.RealValue = result.company;
								searchItem.SortOrder = 0;
								searchItems.Add(searchItem);
							}

							(tag as CustomFieldDefinitionTag).SearchItems = searchItems;
							return searchItems;
						}
					}
					catch (Exception ex)
					{
						Utilities.WriteLine("OnSearch exception: {0}", ex.Message);
					}

					return new List<SearchItem>();
				}, actv.Tag, false, actv);
			actv.Adapter = adapter;
			((TextView)tilName.EditText).TextChanged += delegate (object senderTextChangedName, Android.Text.TextChangedEventArgs eventTextChangeName)
			{
				(((CustomFieldDefinitionTag)actv.Tag).Tag as GuestHolder).Guest.Name = eventTextChangeName.Text.ToString();

				SetDirty();
			};

			((TextView)tilCompany.EditText).TextChanged += delegate (object senderTextChangedName, Android.Text.TextChangedEventArgs eventTextChangeName)
			{
				(((CustomFieldDefinitionTag)actv.Tag).Tag as GuestHolder).Guest.Company = eventTextChangeName.Text.ToString();

				SetDirty();
			};

			guestListView.AddView(gViewName);
		}

		/// <summary>
		/// Sorts the category's custom types by SortOrder, makes the first code the default and
		/// fills _representation_types with placeholders in the same order, so an index from
		/// GetRepresentationTypeIndex matches both arrays. A null or empty list leaves
		/// _representationType and _representation_types as they were.
		/// </summary>
		void SetupCustomRepresentations(ExpenseCategory category)
		{
			_customRepresentationTypes = category.CustomRepresentationTypes;
			if (_customRepresentationTypes != null)
			{
				_customRepresentationTypes = _customRepresentationTypes.OrderBy(x => x.SortOrder).ToList();
				if(_customRepresentationTypes.Count > 0)
				{
					_representationType = _customRepresentationTypes[0].Code;
					_representation_types = new string[_customRepresentationTypes.Count()];
					for (int i = 0; i < _customRepresentationTypes.Count; i++)
						_representation_types[i] = _customRepresentationTypes[i].PlaceHolder;
				}
			}
		}

		/// <summary>
		/// Runs only for REPRESENTATION categories that have no representation yet, and seeds it
		/// with one guest. That guest is the current person, with the organization name as company,
		/// or an empty company when there is no organization or it is the default one.
		/// </summary>
		void SetupRepresentation(ExpenseCategory category)
		{
			if (category.CategoryType == ExpenseCategoryType.REPRESENTATION && _record.Representation == null)
			{
				_record.Representation = new Representation();
				_record.Representation.NumberOfGuests = 1;
				// Takes the first sorted custom code when one exists and otherwise falls back to
				// DEFAULT.
				_record.Representation.Type = _customRepresentationTypes != null && _customRepresentationTypes.Count > 0 ? _customRepresentationTypes[0].Code : Representation.RepresentationType.DEFAULT.ToString();
				Guest guest = new Guest();
				guest.Name = CoreFacade.Instance.Person.FirstName + " " + CoreFacade.Instance.Person.LastName;
				guest.Company = _organization != null ? (_organization.IsDefault ? "" : _organization.Name) : "";
				_record.Representation.Guests = new List<Guest>();
				_record.Representation.Guests.Add(guest);
			}
		}

		/// <summary>
		/// With custom types, returns the matching code's position in the sorted list, and 0 when
		/// none matches; an empty custom list also returns 0. Without custom types, the fixed order
		/// is DEFAULT 0, LUNCH 1, DINNER 2, OTHER 3, and any other value gives 0.
		/// </summary>
		int GetRepresentationTypeIndex(string type)
		{
			if (_customRepresentationTypes != null)
			{
				int index = _customRepresentationTypes.FindIndex(rep => rep.Code == type);
				return index >= 0 ? index : 0;
			}
			
			if (type == Representation.RepresentationType.DEFAULT.ToString())
				return 0;
			else if (type == Representation.RepresentationType.LUNCH.ToString())
				return 1;
			else if (type == Representation.RepresentationType.DINNER.ToString())
				return 2;
			else if (type == Representation.RepresentationType.OTHER.ToString())
				return 3;
			else
				return 0;
		}
        /// <summary>
        /// Builds a 35dp-high list header on a blue-grey background with the text upper-cased and
        /// centred; the AbsListView layout params fit it to a list view.
        /// </summary>
        private View CreateHeaderView(string text)
        {
            FrameLayout headerView = new FrameLayout(this);
            AbsListView.LayoutParams headerLayoutParams
                = new AbsListView.LayoutParams(AbsListView.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(35, this));
            headerView.SetBackgroundColor(Resources.GetColor(Resource.Color.material_blue_grey_800));
            headerView.LayoutParameters = headerLayoutParams;

            TextView tvCategory = new TextView(this);
            tvCategory.TextFormatted = Helpers.ToSpannableString(text.ToUpper(), Assets, null);
            FrameLayout.LayoutParams categoryParams = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.WrapContent, FrameLayout.LayoutParams.WrapContent);
            categoryParams.Gravity = GravityFlags.Center;
            tvCategory.LayoutParameters = categoryParams;
            headerView.AddView(tvCategory);


            return headerView;
        }
        /// <summary>
        /// Opens the category picker in return mode with standard categories filtered, and passes
        /// any suggested categories as JSON.
        /// </summary>
        private void SelectCategory()
        {
            Intent intent = new Intent(this, typeof(ExpenseCategoryListActivity));
            intent.PutExtra("param_organization_id", _organizationId);
            intent.PutExtra("param_return_category", true);
            intent.PutExtra("param_filter_std_categories", true);

            if (_suggestedCategories != null && _suggestedCategories.Count > 0)
            {
                // A serialization failure is swallowed, so the picker still opens, just without
                // suggestions.
                try
                {
                    string jsonString = com.torrolix.mobile.core.SAL.Helpers.SerializeAll(_suggestedCategories);
                    intent.PutExtra("param_suggested_categories", jsonString);
                }
                catch
                {

                }
            }

            // Request code 38 identifies this picker's result when the activity receives it.
            StartActivityForResult(intent, 38);
        }
		/// <summary>
		/// Creates one attachment tile, adds it to _gridLayout and returns its holder, which is
		/// also the view's Tag. A null content makes the "new" tile with a plus icon; otherwise the
		/// tile shows the content's description and a thumbnail.
		/// </summary>
		private AttachmentHolder CreateAddAttachmentItem(Content content)
		{
			var layoutParams = new GridLayout.LayoutParams();

			View rootView = LayoutInflater.Inflate(Resource.Layout.AttachmentRow, null);
            if (Helpers.IsDarkMode())
                rootView.SetBackgroundColor(Resources.GetColor(Resource.Color.mdtp_material_blue_grey_80));

			ImageView imageViewAction = rootView.FindViewById<ImageView>(Resource.Id.ivAction);
			ImageView imageView = rootView.FindViewById<ImageView>(Resource.Id.ivImage);
			TextView textView = rootView.FindViewById<TextView>(Resource.Id.tvDescription);

			ImageView imageViewImage = null;
			if (content == null)
			{
				imageViewImage = imageViewAction;
				imageView.Visibility = ViewStates.Gone;
				textView.Text = StringResourceAccessor.GetString("NEW");

				imageViewAction.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.StenPlusAdd, 0, 0));
				Helpers.SetupBranding(imageViewAction, _organization);
				// Elevation and TranslationZ exist only from API 21.
				if ((int)Android.OS.Build.VERSION.SdkInt >= 21)
				{
					imageViewImage.Elevation = 10f;
					imageViewImage.TranslationZ = 12f;
				}
			}
			else
			{
				imageViewImage = imageView;
				imageViewAction.Visibility = ViewStates.Gone;
				textView.Text = content.Description;
			}

			layoutParams.Height = _heightPerItem;
			layoutParams.Width = _widthPerItem;
			layoutParams.RightMargin = _eachSpaceWidth;
			layoutParams.TopMargin = 10;
			layoutParams.LeftMargin = _eachSpaceWidth;
			layoutParams.SetGravity(GravityFlags.Center);
			// The column counter wraps at _itemsPerRow; with 3 per row, the first three tiles take
			// columns 0–2 of a row and the fourth resets to column 0 on the next row.
			if (_currentAttachmentCol == _itemsPerRow)
			{
				_currentAttachmentCol = 0;
				_currentAttachmentRow++;
			}
			layoutParams.ColumnSpec = GridLayout.InvokeSpec(_currentAttachmentCol++);
			layoutParams.RowSpec = GridLayout.InvokeSpec(_currentAttachmentRow);
			rootView.LayoutParameters = layoutParams;
			// The add tile gets a fresh Content that takes the current _currentAttachmentId, after
			// which the counter moves down by one.
			rootView.Tag = new AttachmentHolder()
			{
				RootView = rootView,
				ImageView = imageViewImage,
				Bitmap = null,
				TextView = textView,
				Content = content != null ? content : new Content() { Identifier = _currentAttachmentId--, IsCustomerCreated = true }
			};

			// A loaded attachment with a negative id also moves the id counter down one.
			if (content != null && content.Identifier < 0)
			{
				_currentAttachmentId--;
			}

			// A current holder without an ImageView is swapped for this tile's holder when the ids
			// match or when this is the add tile; the comparison needs that holder's Content to be
			// non-null.
			if (_currentAttachmentHolder != null && _currentAttachmentHolder.ImageView == null)
			{
				if ((content != null && content.Identifier == _currentAttachmentHolder.Content.Identifier) || content == null)
					_currentAttachmentHolder = rootView.Tag as AttachmentHolder;
			}

			// A tap previews the attachment when it has a share URL or a bitmap, and otherwise
			// starts choosing a picture for this tile; a long press always starts choosing.
			rootView.Click += delegate(object sender, EventArgs e)
			{
				_currentAttachmentHolder = (sender as View).Tag as AttachmentHolder;
				if (!string.IsNullOrEmpty(_currentAttachmentHolder.Content.ShareUrl) || _currentAttachmentHolder.Bitmap != null)//pdf can be uploaded from backend and have content type ffile that does not have bitmap here
				{
					ShowAttachmentPicture();
				}
				else
					PictureSelected(Content.AttachmentType.ATTACHMENT);
			};

			rootView.LongClick += delegate(object sender, View.LongClickEventArgs e)
			{
				_currentAttachmentHolder = (sender as View).Tag as AttachmentHolder;
				PictureSelected(Content.AttachmentType.ATTACHMENT);
			};

			// Thumbnail sources are tried in order: remote share URL, the holder's bitmap, a
			// bitmap cached under the content id, an existing local file, then base64 Data.
			if (content != null)
			{
				if (!string.IsNullOrEmpty(content.ShareUrl))
				{
					// The download is sized to the tile's width and height.
					Helpers.BeginDownloadingImageAsync(content.ShareUrl, imageViewImage, true, null, null, _widthPerItem, _heightPerItem);
				}
				else if (((AttachmentHolder)rootView.Tag).Bitmap != null)
				{
					imageViewImage.SetImageBitmap(((AttachmentHolder)rootView.Tag).Bitmap);

				}
				else if (((AttachmentHolder)rootView.Tag).Bitmap == null && _bitmapAndKeysTable.Contains(content.Identifier))
				{
					// A cached bitmap is used once and then dropped from _bitmapAndKeysTable.
					imageViewImage.SetAdjustViewBounds(true);
					imageViewImage.SetScaleType(ImageView.ScaleType.FitXy);
					imageViewImage.SetImageBitmap(((AttachmentHolder)rootView.Tag).Bitmap = _bitmapAndKeysTable[content.Identifier] as Bitmap);
					_bitmapAndKeysTable.Remove(content.Identifier);
				}
				else if (!string.IsNullOrEmpty(((AttachmentHolder)rootView.Tag).Content.FileName) && new Java.IO.File(((AttachmentHolder)rootView.Tag).Content.FileName).Exists())
				{
					Bitmap bitmap = CreateThumbnail(((AttachmentHolder)rootView.Tag).Content.FileName, Content.AttachmentType.ATTACHMENT);

					((AttachmentHolder)rootView.Tag).Bitmap = bitmap;
					
					imageViewImage.SetAdjustViewBounds(true);
					imageViewImage.SetScaleType(ImageView.ScaleType.FitXy);
					imageViewImage.SetImageBitmap(((AttachmentHolder)rootView.Tag).Bitmap);
				}
				else if (!string.IsNullOrEmpty(((AttachmentHolder)rootView.Tag).Content.Data))
				{
					// Base64 Data is decoded into a uniquely named jpg in a pictures folder under
					// the app's files directory, and the thumbnail is made from that file.
					Java.IO.File dir = new Java.IO.File(this.ApplicationContext.FilesDir, "SparaKvittotPictures");
					if (!dir.Exists())
					{
						dir.Mkdirs();
					}

					string picName = string.Format("ATT{0}.jpg", Guid.NewGuid());
					Java.IO.File file = new Java.IO.File(dir, picName);

					if (file.Exists())
					{
						file.Delete();
					}
					else
					{
						file.CreateNewFile();
					}

					byte[] decodedString = Convert.FromBase64String(((AttachmentHolder)rootView.Tag).Content.Data);
					FileOutputStream outStream = new FileOutputStream(file);

					outStream.Write(decodedString.ToArray());
					outStream.Close();
					outStream.Dispose();
					Bitmap bitmap = CreateThumbnail(file.AbsolutePath, Content.AttachmentType.ATTACHMENT);

					((AttachmentHolder)rootView.Tag).Bitmap = bitmap;

					((AttachmentHolder)rootView.Tag).Content.FileName = file.AbsolutePath;
					((AttachmentHolder)rootView.Tag).Content.Data = null;
                    if(string.IsNullOrEmpty(((AttachmentHolder)rootView.Tag).Content.ContentType))
                    {
                        ((AttachmentHolder)rootView.Tag).Content.ContentType = "image/jpg";
                        // A missing ContentType is set to image/jpg, and the record is marked
                        // dirty by setting _isDirty directly.
                        _isDirty = true;
                    }
					imageViewImage.SetAdjustViewBounds(true);
					imageViewImage.SetScaleType(ImageView.ScaleType.FitXy);
					imageViewImage.SetImageBitmap(((AttachmentHolder)rootView.Tag).Bitmap);
				}
			}

			_gridLayout.AddView(rootView);

			return rootView.Tag as AttachmentHolder;
		}

		private void ShowAttachmentPicture()
		{
			if (!string.IsNullOrEmpty(_currentAttachmentHolder.Content.ShareUrl))
			{
				_attachmentPreviewWebView.Show(_currentAttachmentHolder.Content.ShareUrl);
			}
			else
				_attachmentPreviewWebView.Show("file://" + _currentAttachmentHolder.Content.FileName);
		}

		/// <summary>
		/// Only the vertical offset is used, so the view's top edge scrolls to the top of the
		/// scroll view.
		/// </summary>
		private void ScrollToView(ScrollView scrollViewParent, View view)
		{
			// Get child position in ScrollView
			Point childOffset = new Point();
			GetDeepChildOffset(scrollViewParent, view.Parent, view, childOffset);

			scrollViewParent.SmoothScrollTo(0, childOffset.Y);
		}

		/// <summary>
		/// Climbs from child to mainParent, adding each level's Left and Top. For example, a view
		/// at top 40 inside a layout at top 200 within the scroll view gives Y = 240. Every
		/// ancestor must be a ViewGroup and mainParent must be among them; otherwise the cast fails
		/// or the walk reaches a null parent.
		/// </summary>
		private void GetDeepChildOffset(ViewGroup mainParent, IViewParent parent, View child, Point accumulatedOffset)
		{
			ViewGroup parentGroup = (ViewGroup)parent;
			accumulatedOffset.X += child.Left;
			accumulatedOffset.Y += child.Top;
			if (parentGroup.Equals(mainParent))
			{
				return;
			}
			GetDeepChildOffset(mainParent, parentGroup.Parent, parentGroup, accumulatedOffset);
		}

		/// <summary>
		/// An empty validation result means valid. Problems that still allow saving ask the user
		/// whether to save anyway and return the answer; fatal problems show an alert and return
		/// false. The TaskCompletionSource turns the dialog callback into an awaitable result.
		/// </summary>
		async Task<bool> CheckCustomFields()
		{
			var tcs = new TaskCompletionSource<bool>();
			var validationResult = await CoreFacade.Instance.Validate(_record.Verification.Identifier);
			if (validationResult.Count > 0)
			{
				if (ValidateResponse.CanSave(validationResult))
				{
					DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this);
					dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("VALIDATION_FAILED"), ValidateResponse.FormatText(validationResult) + "\r\n" + StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), (result) =>
					{
						if (result.Result == DialogHelper.DialogResult.OK)
						{
							tcs.SetResult(true);
						}
						else
							tcs.TrySetResult(false);
					});
				}
				else
				{
					new Helpers.Alert(ValidateResponse.FormatFatalText(validationResult), StringResourceAccessor.GetString("ERROR"), this);
					tcs.SetResult(false);
				}
			}
			else
				tcs.SetResult(true);

			return await tcs.Task;
		}
		protected void ConnectReceiptWithCodeAndAmount(DialogHelper.EditResult result)
		{
			DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this, result.UserObject);
			// Asks for receipt code and amount, filled with the values from the earlier result, so
			// a retry shows what was typed before.
			dialogHelper.EditValue(StringResourceAccessor.GetString("ENTER_RECEIPT_CODE_AND_AMOUNT"), StringResourceAccessor.GetString("RECEIPT_CODE"), StringResourceAccessor.GetString("AMOUNT"), result.Value1, result.Value2, true, true, async (r) =>
			{
				if (r.Result == DialogHelper.DialogResult.OK)
				{
					try
					{
						_progressDlg.Show();

						double amount = 0.0;
						// The amount is parsed with the invariant culture and NumberStyles.Any:
						// "12.50" gives 12.5, while "12,50" reads the comma as a group separator
						// and gives 1250.
						if (double.TryParse(r.Value2, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amount))
						{
							// Fetches the receipt by code and amount, closes the progress dialog,
							// registers the receipt locally and shows it.
							_receipt = await CoreFacade.Instance.AddReceipt(r.Value1, amount);
							_progressDlg.Dismiss();
							CoreFacade.Instance.AddReceipt(_receipt, true, true, false);
							DisplayNewReceipt(_receipt);
						}
					}
					catch (System.ArgumentException)
					{
						if (_progressDlg.IsShowing)
							_progressDlg.Dismiss();

						// An ArgumentException reopens the same dialog with the entered values so
						// they can be corrected; any other exception shows its message in an error
						// alert.
						ConnectReceiptWithCodeAndAmount(r);
					}
					catch (System.Exception ex)
					{
						if (_progressDlg.IsShowing)
							_progressDlg.Dismiss();
						new Helpers.Alert(ex.Message, StringResourceAccessor.GetString("ERROR"), this);
					}
				}
			});
		}
	}
}
