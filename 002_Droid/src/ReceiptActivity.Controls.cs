/*
 * Builds the Android view for one custom field definition and appends it to
 * `_slidingTopViewContentView`. The definition's control type selects a layout. The view's `Tag`
 * gets a `CustomFieldDefinitionTag` that holds the definition and its sub-views, so click and
 * search handlers can find the field from the view alone. Most input controls are also stored in
 * `_views` under `def.Id`. Edits go back through `SetValue` and `PopulateMappedFields`. Scan icons
 * set `_modifyCft` before starting the photo activity, and the category control stores its
 * definition in `_categoryFieldDefinition`, which the representation liquor switch reads later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;


using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.droid;

using com.torrolix.mobile.core.jint;

using Java.Util;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
	{
		/// <summary>
		/// Creates at most one view for `def`. Several control types are skipped by an early
		/// return, and the card transaction case leaves `rootView` null, so nothing is added. A
		/// control type with no matching case also leaves `rootView` null and adds nothing.
		/// </summary>
		private void CreateControl(CustomFieldDefinition def)
		{
			// Definitions marked not visible get no view at all. This differs from `def.Hidden`,
			// which builds the view and sets it to Gone so it can still be shown later.
			if (!def.Visible)
				return;

			// Expense record controls read `_record.ReceiptVerification` in several cases below,
			// such as attachments, card transactions and representation. Stopping here keeps those
			// cases from running when either object is missing.
			if ((_containerType == CustomFieldContainerType.EXPENSE_RECORD) && ((_record == null) || (_record.ReceiptVerification == null)))
			{
				return;
			}

			// These locals are declared once outside the switch so every case can share them.
			// `cft` in particular is captured by the date and list click handlers, which read it
			// when the user taps.
			View rootView = null;
			var progressBar = (ProgressBar)null;
			var subView = (TextInputLayout)null;
			var rightImageView = (ImageView)null;
			var cft = (CustomFieldDefinitionTag)null;
			var arrow = (Drawable)null;

			switch (def.ControlType)
			{
				// Header controls get a tag holding only the definition, with no sub-views. They
				// are not added to `_views`, so code that looks fields up by `def.Id` will not
				// find them.
				case CustomFieldControlType.HEADER: //Header Label
					{
						rootView = CreateHeaderView(def.Placeholder);

						rootView.Tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def };

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
				// Replaces the shared `_gridLayout` with this control's grid, sized to
				// `_itemsPerRow` columns. Attachment tiles go into that grid, and this control is
				// not registered in `_views`.
				case CustomFieldControlType.ATTACHMENTS: //Attachment
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_attachment_control, null);

						_gridLayout = rootView.FindViewById<GridLayout>(Resource.Id.IDGridLayout);
						_gridLayout.UseDefaultMargins = true;
						_gridLayout.ColumnCount = _itemsPerRow;

						// Expense records take attachments from the receipt verification content,
						// while other containers use `_receipt.Content`. In both cases only
						// entries of type `ATTACHMENT` not marked for deletion get a tile.
						if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
						{
							if (_record.ReceiptVerification.Content != null)
							{
								foreach (var receipt in _record.ReceiptVerification.Content.Where(t => t.Type == Content.AttachmentType.ATTACHMENT && !t.Delete))
								{
									CreateAddAttachmentItem(receipt);
								}
							}
						}
						else
						{
							if (_receipt.Content != null)
							{
								foreach (var receipt in _receipt.Content.Where(t => t.Type == Content.AttachmentType.ATTACHMENT && !t.Delete))
								{
									CreateAddAttachmentItem(receipt);
								}
							}
						}

						// One more call with null follows the existing attachments, so the null
						// entry is placed after every real attachment in the grid.
						CreateAddAttachmentItem(null);

						break;
					}
				// Verification numbers and read-only text share the scan-enabled text layout. The
				// read-only variant differs only in being always disabled and in skipping
				// branding.
				case CustomFieldControlType.VERIFICATION_NUMBER:
				case CustomFieldControlType.READONLY_TEXT: 
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						// The scan icon stays in the layout either way. With `Invisible` rather
						// than `Gone`, it keeps its space, so text fields line up whether or not
						// OCR applies.
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						// Tapping scan records which field the next photo is for. It reads the tag
						// from the icon's parent, so it depends on the icon being a direct child
						// of the view that carries the tag; otherwise `_modifyCft` becomes null.
						// `CameraFrameCount` is reset before starting the photo activity.
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									// Only a failure whose inner exception is a Java
									// `RuntimeException` is treated as a camera that could not be
									// opened and shown to the user in a dialog. Any other
									// exception is written to the log only.
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};


						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.Text = def.SelectedValue;

						// Read-only text is disabled whatever `def.Disabled` says. The
						// verification number follows the definition's own disabled flag.
						if (def.ControlType == CustomFieldControlType.READONLY_TEXT)
						{
							subView.EditText.Enabled = false;
						}
						else
						{
							subView.EditText.Enabled = !def.Disabled;
						}
						subView.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences;
						subView.EditText.SetSingleLine(true);
						// When the field's type is a verification number, its initial value is
						// copied into the record's receipt verification at build time. This relies
						// on `_record.ReceiptVerification` being present.
						if (def.Type == CustomFieldType.VERIFICATION_NUMBER)
						{   //Verification number string
							_record.ReceiptVerification.VerificationNumber = def.SelectedValue;
						}
						// `DoSave` acts as a one-shot skip. If it is false, this change is not
						// saved and the flag is set back to true, so code that sets `DoSave` false
						// before writing text into the field avoids feeding that text back through
						// `SetValue` and `PopulateMappedFields`. With `DoSave` true, every edit is
						// saved and mapped fields are recomputed.
						subView.EditText.AfterTextChanged += (sender, e) =>
						{
							if (tag.DoSave)
							{
								SetValue(def, subView.EditText.Text);
								PopulateMappedFields();
							}
							else
								tag.DoSave = true;
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						if (def.ControlType != CustomFieldControlType.READONLY_TEXT)
						{
							Helpers.SetupBranding(subView, _organization, this);
						}
						break;
					}
				// Plain text uses the simple layout with no scan icon. It adds the multiline flag,
				// so entries can span lines, unlike the single-line verification field.
				case CustomFieldControlType.TEXT: //Textbox string
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_simple_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.InputType = InputTypes.ClassText | InputTypes.TextFlagCapSentences | InputTypes.TextFlagMultiLine;
						subView.EditText.Text = def.SelectedValue;
						subView.EditText.Enabled = !def.Disabled;
						subView.EditText.AfterTextChanged += (sender, e) =>
						{
							if (tag.DoSave)
							{
								SetValue(def, subView.EditText.Text);
								PopulateMappedFields();
							}
							else
								tag.DoSave = true;
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						Helpers.SetupBranding(subView, _organization, this);
						break;
					}
				case CustomFieldControlType.DOUBLE:
				// Both numeric types share one layout and handler. `DOUBLE` accepts a sign and a
				// decimal point, for example "-12.50", while `INTEGER` uses `ClassNumber` alone.
				case CustomFieldControlType.INTEGER: //Numberfield decimal
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						// For the amount field, the placeholder is swapped for the "amount incl.
						// VAT and tip" text when the current category shows representation. In
						// every other case the definition's placeholder is used.
						subView.Hint = (_category != null && _category.ShowRepresentation && def.Type == CustomFieldType.AMOUNT) ? StringResourceAccessor.GetString("AMOUNT_INCL_VAT_AND_TIP") : def.Placeholder;
						if (def.ControlType == CustomFieldControlType.DOUBLE)
							subView.EditText.InputType = InputTypes.ClassNumber | InputTypes.NumberFlagSigned | InputTypes.NumberFlagDecimal;
						else
							subView.EditText.InputType = InputTypes.ClassNumber;
						// A definition without a value shows an empty field instead of whatever
						// `SelectedValue` holds.
						subView.EditText.Text = def.HasValue ? def.SelectedValue : "";
						subView.EditText.Enabled = !def.Disabled;
						subView.EditText.AfterTextChanged += (sender, e) =>
						{
							if (tag.DoSave)
							{
								SetValue(def, subView.EditText.Text);
								PopulateMappedFields();
							}
							else
								tag.DoSave = true;
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						Helpers.SetupBranding(subView, _organization, this);
						break;
					}
				case CustomFieldControlType.ORGANIZATION: //Organization list
					{
						// When organization changes are locked, an organization-typed field
						// returns before any view is built. The field then has no entry in
						// `_views` and nothing is added to the container.
						if (_disableOrganizationChange && (def.Type == CustomFieldType.ORGANIZATION))
							return;
						
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						// The edit text gets the same tag as the root, because the click handler
						// below recovers the field from the clicked view (`sender`) instead of
						// capturing it.
						subView.EditText.Tag = rootView.Tag;

						subView.Hint = def.Placeholder;
						// Null input type plus `Focusable` false stop the keyboard from opening.
						// Taps then go only to the click handler, which opens the list picker.
						subView.EditText.InputType = InputTypes.Null;
						subView.EditText.Focusable = false;
						subView.EditText.Enabled = !def.Disabled;

						// Display text is chosen in three steps. With a list id and no search
						// handler, the stored value is turned into its list text through
						// `CoreFacade`. Otherwise the selected item's value is shown if one
						// exists, or else the raw `SelectedValue`.
						if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId))
						{
							subView.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue(def.SelectedValue, def.ListId);
						}
						else
						{
							if (def.selectedItem != null)
							{
								subView.EditText.Text = def.selectedItem.Value;
							}
							else
							{
								subView.EditText.Text = def.SelectedValue;
							}
						}

						// Only optional fields get the trailing delete drawable, scaled to 20 by
						// 20 dp. Touches on the edit text go to this activity's
						// `View.IOnTouchListener` implementation, which can react to that
						// drawable.
						if (!def.Mandatory)
						{
							arrow = this.Resources.GetDrawable(Resource.Drawable.ic_delete);
							arrow.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20, this), (int)ScreenMetrics.DpToPixels(20, this));
							subView.EditText.SetCompoundDrawables(null, null, arrow, null);
							subView.EditText.SetOnTouchListener(this);
						}

						subView.EditText.Click += (sender, e) =>
						{
							PickListValue((sender as View).Tag as CustomFieldDefinitionTag);
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
				// The searchable list always shows the delete drawable, even for mandatory fields,
				// unlike the organization control. Suggestions come from an `AutoCompleteTextView`
				// in the same layout.
				case CustomFieldControlType.LIST_SEARCHABLE: //Vendor list
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_vendorlist_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView };

						rootView.Tag = tag;
						cft = tag;

						subView.EditText.Tag = rootView.Tag;
						subView.Hint = def.Placeholder;

						if (!def.HasOnSearchHandler && !string.IsNullOrEmpty(def.ListId))
						{
							subView.EditText.Text = CoreFacade.Instance.GetCustomFieldListValue(def.SelectedValue, def.ListId);
						}
						else
						{
							if (def.selectedItem != null)
							{
								subView.EditText.Text = def.selectedItem.Value;
							}
							else
							{
								subView.EditText.Text = def.SelectedValue;
							}
						}
						subView.EditText.Enabled = !def.Disabled;

						arrow = this.Resources.GetDrawable(Resource.Drawable.ic_delete);
						arrow.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(20, this), (int)ScreenMetrics.DpToPixels(20, this));
						subView.EditText.SetCompoundDrawables(null, null, arrow, null);
						subView.EditText.SetOnTouchListener(this);

						var searchItemsView = rootView.FindViewById<AutoCompleteTextView>(Resource.Id.IDAutoCompleteTextView);

						searchItemsView.Threshold = 0; // How many chars to write before it gives suggestions
						// Item picks are delivered to this activity's
						// `AdapterView.IOnItemClickListener`. The view's tag lets that handler
						// tell which field the pick belongs to.
						searchItemsView.OnItemClickListener = this;
						searchItemsView.Tag = rootView.Tag;

						// The adapter's search callback takes the tag passed in as `tagObject` and
						// asks `CoreFacade.OnSearch` for matches against that definition and the
						// typed text. The returned list becomes the suggestions.
						searchItemsView.Adapter = new SearchViewAdapter(this,
							(text, tagObject) =>
							{
								List<SearchItem> results;
								CustomFieldDefinitionTag tempTag = (CustomFieldDefinitionTag)tagObject;
								results = CoreFacade.Instance.OnSearch(tempTag.CustomFieldDefinition, text);
								return results;
							},
							rootView.Tag,
							true,
							searchItemsView,
							Resource.Layout.card_view_search_item);

						// On API levels below 28, the dropdown is closed whenever the view's focus
						// changes. On newer levels no such handler is attached.
						if ((int)Build.VERSION.SdkInt < 28)
						{
							searchItemsView.FocusChange += (sender, e) =>
							{
								searchItemsView.DismissDropDown();
							};
						}
						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						Helpers.SetupBranding(subView, _organization, this);
						break;
					}
				// Dates are shown in local time and cannot be typed. A tap opens `PickDate` with
				// this field's tag, captured through `cft`.
				case CustomFieldControlType.DATE: //Date input
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.InputType = InputTypes.Null;
						subView.EditText.Focusable = false;
						subView.EditText.Text = def.DateInLocalTime;
						subView.EditText.Enabled = !def.Disabled;
						subView.EditText.Click += (sender, e) =>
						{
							PickDate(cft);
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						Helpers.SetupBranding(subView, _organization, this);
						break;
					}
				case CustomFieldControlType.CARD_TRANSACTION: //Payment icon
					{
						// With no card transaction on the record, no view is built for this field,
						// nothing is added to `_views`, and the final container add is skipped.
						if (_record.ReceiptVerification.CardTransaction == null)
						{
							rootView = null;
						}
						else
						{
							rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
							subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
							progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

							var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView };

							rootView.Tag = tag;
							cft = tag;

							subView.Hint = def.Placeholder;
							subView.EditText.InputType = InputTypes.Null;
							subView.EditText.Focusable = false;

							var text = "";
							if (_record.ReceiptVerification.CardTransaction == null)
							{
								text = "";
							}
							else
							{
								text = _record.ReceiptVerification.CardTransaction.PosName;
							}

							// A private transaction shows its point-of-sale name followed by the
							// localized "private" label in parentheses. Otherwise the plain name
							// is kept.
							if (_record.ReceiptVerification.CardTransaction.IsPrivate)
							{
								text = _record.ReceiptVerification.CardTransaction.PosName + " (" + StringResourceAccessor.GetString("PRIVATE") + ")";
							}
							else if (_record.ReceiptVerification.CardTransaction.EventType != null)
							{
								text = _record.ReceiptVerification.CardTransaction.PosName;
							}

							subView.EditText.Text = text;
							// The enabled state is first taken from the definition. It is then
							// forced off when the transaction's `IsFtg` flag is false, so both
							// conditions must allow editing.
							subView.EditText.Enabled = !def.Disabled;

							if (!_record.ReceiptVerification.CardTransaction.IsFtg)
							{
								subView.EditText.Enabled = false;
							}

							// The picker for choosing another transaction is attached only when
							// the transaction has no event type.
							if (_record.ReceiptVerification.CardTransaction.EventType == null)
							{
								subView.EditText.Click += (sender, e) =>
								{
									PickCardTransaction();
								};
							}

							var icon = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputLogo);
							icon.Visibility = ViewStates.Visible;

							var progressBar2 = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

							// The transaction's icon is loaded asynchronously into the logo view
							// at 40 by 40, using the layout's progress bar while it downloads.
							Helpers.BeginDownloadingImageAsync(_record.ReceiptVerification.CardTransaction.IconUrl, icon, true, progressBar2, null, 40, 40);

							_views.Add(def.Id, rootView);

							// Unlike the other cases, visibility is also set to `Visible`
							// explicitly when the field is not hidden.
							if (def.Hidden)
								rootView.Visibility = ViewStates.Gone;
							else
								rootView.Visibility = ViewStates.Visible;

						}
						break;
					}
				case CustomFieldControlType.EXPENSE_REPORT: //Exense report
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_simple_control, null);

						// Locking happens on the root view. The edit text and click handler below
						// both check `rootView.Enabled`, so either the lock flag or `def.Disabled`
						// leaves the field read-only with no picker.
						if ((_disableExpenseReportChange == true) || (def.Disabled == true))
						{
							rootView.Enabled = false;
						}

						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);

						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.InputType = InputTypes.Null;
						subView.EditText.Focusable = false;
						subView.EditText.Text = _expenseReport != null ? _expenseReport.Name : "";
						subView.EditText.Enabled = rootView.Enabled ? !def.Disabled : false;

						// When a report is already chosen, its id is written into the definition
						// and through `CoreFacade`. The field then carries that value before the
						// user touches it. This control is not registered in `_views`.
						if (_expenseReport != null)
						{
							def.SelectedValue = _expenseReport.Id;
							CoreFacade.Instance.SetValue(def, _expenseReport.Id);
						}

						if (rootView.Enabled)
						{
							subView.EditText.Click += (sender, e) =>
							{
								ShowReportChoices(subView, def);
							};
						}

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
				case CustomFieldControlType.REPRESENTATION: //Representation type, guests, number of guests, liquors
					{

						var repName = "";
						var repCompany = "";


						// Representation state lives on `_record.Representation`, not on the
						// definition. Every switch and count field below writes straight into it.
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_representation_control, null);

						var listLayout = rootView.FindViewById<LinearLayout>(Resource.Id.IDGuestListLayout);

						var switchAgreedToGuestList = rootView.FindViewById<Switch>(Resource.Id.IDReceiptRepName);

						var switchIncludesLiquor = rootView.FindViewById<Switch>(Resource.Id.IDReceiptRepResolved);

						var guestListView = rootView.FindViewById<LinearLayout>(Resource.Id.IDParticipantListView);

						var guestListTitle = rootView.FindViewById<TextView>(Resource.Id.IDTextInputTitle);

						var addGuestButton = rootView.FindViewById<ImageView>(Resource.Id.IDAddGuestImageView);
						Helpers.SetupBranding(addGuestButton, _organization);

						var inputLayoutNumberOfParticipants = rootView.FindViewById<TextInputLayout>(Resource.Id.IDNumberOfParticipants);
						var inputLayoutNumberOfExternalParticipants = rootView.FindViewById<TextInputLayout>(Resource.Id.IDNumberOfExternalParticipants);

						var internalGuestsContainer = rootView.FindViewById<FrameLayout>(Resource.Id.IDInternalGuestsContainer);

						var liquorsTitle = rootView.FindViewById<TextView>(Resource.Id.IDLiquorTitlerTextView);
						var guestListAgreedTitle = rootView.FindViewById<TextView>(Resource.Id.IDGuestListAgreedTitlerTextView);
						var liquorText = rootView.FindViewById<TextView>(Resource.Id.IDLiquorTextView);

						guestListAgreedTitle.Text = StringResourceAccessor.GetString("GUEST_ATTACHMENT_WARNING");

						liquorsTitle.SetTextSize(Android.Util.ComplexUnitType.Sp, 14);
						liquorsTitle.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.Bold);
						liquorsTitle.Text = StringResourceAccessor.GetString("ATTACH_GUEST_LIST");

						liquorText.SetTextSize(Android.Util.ComplexUnitType.Sp, 14);
						liquorText.SetTypeface(Android.Graphics.Typeface.DefaultBold, Android.Graphics.TypefaceStyle.Bold);
						liquorText.Text = StringResourceAccessor.GetString("WAS_LIQUOR_INCLUDED");

						var showRepresentationType = true;

						//setup default values if first time
						if (_record.Representation == null)
							SetupRepresentation(_record.GetExpenseCategory());

						switchAgreedToGuestList.Checked = _record.Representation.GuestListAttached;

						// With custom representation types configured, the matching type decides
						// whether the liquor section and external guest count are shown. If
						// exactly one type exists, the type picker is hidden because there is
						// nothing to choose.
						if (_customRepresentationTypes.Count > 0)
						{
							var customRepresentationType = _customRepresentationTypes.FirstOrDefault(t => t.Code == _record.Representation.Type);

							if (_customRepresentationTypes.Count == 1)
								showRepresentationType = false;

							if (customRepresentationType != null)
							{
								listLayout.Visibility = customRepresentationType.ShowLiquorField ? ViewStates.Visible : ViewStates.Gone;
								inputLayoutNumberOfExternalParticipants.Visibility = customRepresentationType.ShowNumberOfExternalGuestField ? ViewStates.Visible : ViewStates.Gone;
							}
						}

						switchIncludesLiquor.Checked = _record.Representation.IncludesLiquor;

						//Add "myself" when type is not specified
						if (_record.Representation.Guests == null || _record.Representation.Guests.Count == 0)
						{
							repName = CoreFacade.Instance.Person.FirstName + ' ' + CoreFacade.Instance.Person.LastName;

							repCompany = _organization != null ? (_organization.IsDefault ? "" : _organization.Name) : "";

							AddGuest(repName, repCompany, guestListView, def);
						}

						// Without an attached guest list, guests are entered one by one. The root
						// gets a tag holding only the definition, and the add button appends a
						// blank guest row.
						if (!_record.Representation.GuestListAttached)
						{
							//Hide agreeToGuestList title
							guestListAgreedTitle.Visibility = ViewStates.Gone;

							//Hide number of external guests
							inputLayoutNumberOfParticipants.Visibility = ViewStates.Gone;

							rootView.Tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def };

							addGuestButton.Click += (sender, e) =>
							{
								AddGuest("", "", guestListView, def);
							};

							guestListTitle.Text = StringResourceAccessor.GetString("GUESTS");

							//add extra guests
							if (_record.Representation != null)
							{
								if (_record.Representation.Guests != null)
								{
									foreach (var person in _record.Representation.Guests)
									{
										AddGuest(person, guestListView, def, false);
									}
								}
							}
						}
						else
						{
							//Check for attachment
							if (_record.ReceiptVerification.Content != null)
							{
								var photo = _record.ReceiptVerification.Content.Find(delegate (Content content) { return ((Content)content).Type == Content.AttachmentType.ATTACHMENT && ((Content)content).Delete == false; });

								if (photo != null)
								{
									guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Black);
								}
								else
								{
									guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Red);
								}
							}
							else
							{
								guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Red);
							}

							//Hide guest list
							guestListView.Visibility = ViewStates.Gone;

							//Hide add button and title
							internalGuestsContainer.Visibility = ViewStates.Gone;

							// A stored guest count of 0 is raised to 1 before it is shown, so an
							// attached guest list starts with at least one participant.
							if (_record.Representation.NumberOfGuests == 0)
								_record.Representation.NumberOfGuests = 1;

							inputLayoutNumberOfParticipants.EditText.Text = _record.Representation.NumberOfGuests.ToString();

							inputLayoutNumberOfParticipants.EditText.InputType = InputTypes.ClassNumber;

							inputLayoutNumberOfParticipants.Hint = StringResourceAccessor.GetString("NUMBER_OF_GUESTS");

							// Each text change parses the count. An empty field stores 1, text
							// that does not parse stores 0, and "12" stores 12.
							inputLayoutNumberOfParticipants.EditText.TextChanged += (sender, e) =>
							{
								if (inputLayoutNumberOfParticipants.EditText.Text.Length > 0)
								{
									var number = 0;

									try
									{
										number = int.Parse(inputLayoutNumberOfParticipants.EditText.Text);
									}
									catch (Exception)
									{
										number = 0;
									}

									_record.Representation.NumberOfGuests = number;
								}
								else
								{
									_record.Representation.NumberOfGuests = 1;
								}
							};
						}

						inputLayoutNumberOfExternalParticipants.EditText.Text = _record.Representation.NumberOfExternalGuests.ToString();

						inputLayoutNumberOfExternalParticipants.EditText.InputType = InputTypes.ClassNumber;

						inputLayoutNumberOfExternalParticipants.Hint = StringResourceAccessor.GetString("NUMBER_OF_EXTERNAL_GUESTS");

						// Unlike the participant count, an empty external-guest field stores 0,
						// and the text is parsed without a fallback.
						inputLayoutNumberOfExternalParticipants.EditText.TextChanged += (sender, e) =>
						{
							if (inputLayoutNumberOfExternalParticipants.EditText.Text.Length > 0)
							{
								var number = 0;

								number = int.Parse(inputLayoutNumberOfExternalParticipants.EditText.Text);

								_record.Representation.NumberOfExternalGuests = number;
							}
							else
							{
								_record.Representation.NumberOfExternalGuests = 0;
							}
						};

						// Toggling the attached-list switch updates the record and only recolours
						// the warning title. The same attachment test is used as at build time,
						// and unchecking turns the title black. The other sections keep the
						// visibility chosen when the control was built.
						switchAgreedToGuestList.CheckedChange += (sender, e) =>
						{
							_record.Representation.GuestListAttached = e.IsChecked;
							if (e.IsChecked)
							{

								//Check for attachment
								if (_record.ReceiptVerification.Content != null)
								{
									if (_record.ReceiptVerification.Content.Find(delegate (Content content) { return ((Content)content).Type == Content.AttachmentType.ATTACHMENT && ((Content)content).Delete == false; }) != null)
									{
										guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Black);
									}
									else
									{
										guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Red);
									}
								}
								else
								{
									guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Red);
								}
							}
							else
							{
								guestListAgreedTitle.SetTextColor(Android.Graphics.Color.Black);
							}
						};

						// The liquor switch reads `_categoryFieldDefinition` when toggled, not
						// when built, so a category control created after this one is still seen.
						// If the selected category is in `_liquorCategories` and the switch is on,
						// the liquor section is hidden.
						switchIncludesLiquor.CheckedChange += (sender, e) =>
						{
							_record.Representation.IncludesLiquor = e.IsChecked;

							if (_liquorCategories != null && _categoryFieldDefinition != null)
							{
								if (_liquorCategories.Where(c => c == (_categoryFieldDefinition.SelectedValue)).Any() && e.IsChecked)
								{
									listLayout.Visibility = ViewStates.Gone;
									_record.Representation.IncludesLiquor = false;
								}
								else
								{
									if (_record.Representation.GuestListAttached)
									{
										listLayout.Visibility = ViewStates.Visible;
									}
								}

								
								// `IncludesLiquor` is set back to the switch state after the
								// branch above. The net stored value is therefore `e.IsChecked` on
								// every path through this handler.
								_record.Representation.IncludesLiquor = e.IsChecked;
							}
							
							// When liquor is switched on without an attached guest list, the
							// liquor text turns red until an undeleted attachment exists.
							// Switching it off turns the text black, and with an attached list the
							// colour is left unchanged.
							if (e.IsChecked)
							{

								//Check for attachment
								if (!_record.Representation.GuestListAttached )
								{
									if (_record.ReceiptVerification.Content != null)
									{
										if (_record.ReceiptVerification.Content.Find(delegate (Content content) { return ((Content)content).Type == Content.AttachmentType.ATTACHMENT && ((Content)content).Delete == false; }) != null)
										{
											liquorText.SetTextColor(Android.Graphics.Color.Black);
										}
										else
										{
											liquorText.SetTextColor(Android.Graphics.Color.Red);
										}
									}
									else
									{
										liquorText.SetTextColor(Android.Graphics.Color.Red);
									}
								}
							}
							else
							{
								liquorText.SetTextColor(Android.Graphics.Color.Black);
							}
						};

						//Representation type
						var representationTypeTextInputLayout = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						representationTypeTextInputLayout.Hint = StringResourceAccessor.GetString("REPRESENTATION_LABEL");
						representationTypeTextInputLayout.EditText.InputType = InputTypes.Null;
						representationTypeTextInputLayout.EditText.Focusable = false;
						// The representation type is shown through the localized string whose key
						// is the type's name. The picker then updates this same layout.
						representationTypeTextInputLayout.EditText.Text = StringResourceAccessor.GetString(_record.Representation.Type.ToString());

						if (showRepresentationType)
						{
							representationTypeTextInputLayout.Visibility = ViewStates.Visible;
						}
						else
						{
							representationTypeTextInputLayout.Visibility = ViewStates.Gone;
						}

						representationTypeTextInputLayout.EditText.Click += (sender, e) =>
						{
							PickRepresentationType(representationTypeTextInputLayout);
						};

						_views.Add(def.Id, rootView);

						break;
					}
				case CustomFieldControlType.LIST: //Dropdown/listview
					{

						// The same organization lock as the organization control applies. A locked
						// organization-typed list returns without building a view.
						if (_disableOrganizationChange && (def.Type == CustomFieldType.ORGANIZATION))
							return;

						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_simple_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.InputType = InputTypes.Null;
						subView.EditText.Focusable = false;
						subView.EditText.Enabled = !def.Disabled;
						// The list shows the selected item's value when there is one, otherwise
						// the raw `SelectedValue`. Taps open `PickListValue` with this field's
						// tag.
						subView.EditText.Text = def.selectedItem != null ? def.selectedItem.Value : def.SelectedValue;
						subView.EditText.Click += (sender, e) =>
						{
							PickListValue(cft);

						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
				case CustomFieldControlType.EXPENSE_CATEGORY: //Category drop down
					{
						// The category control uses its own layout. Its `SubView` is a plain
						// `TextView` rather than a `TextInputLayout`, so code reading `SubView`
						// from this tag gets a different view type.
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_category_layout, null);

						var textview = rootView.FindViewById<TextView>(Resource.Id.IDCategoryName);

						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDCategoryControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = textview, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						var iconImageView = rootView.FindViewById<ImageView>(Resource.Id.IDCategoryIcon);

						// In dark mode the inverted icon URL is used. Without a category, or
						// without an icon URL, a stub bitmap is shown instead, the light stub in
						// dark mode and the dark one otherwise.
						if (_category != null)
						{
							if (_category.IconUrl != null)
							{
								iconImageView.Visibility = ViewStates.Visible;
								Helpers.BeginDownloadingImageAsync((Helpers.IsDarkMode()) ? _category.InvertedIconUrl : _category.IconUrl, iconImageView, true);
							}
							else
							{
								iconImageView.SetImageBitmap(Helpers.GetResourceBitmap((Helpers.IsDarkMode()) ? Resource.Drawable.image_stub_light : Resource.Drawable.image_stub_dark, 0, 0));
							}
						}
						else
						{
							iconImageView.SetImageBitmap(Helpers.GetResourceBitmap((Helpers.IsDarkMode()) ? Resource.Drawable.image_stub_light : Resource.Drawable.image_stub_dark, 0, 0));
						}

						textview.SetText(_category != null ? _category.Name : StringResourceAccessor.GetString("CATEGORY_MISSING"), TextView.BufferType.Normal);

						// A missing category shows the localized "category missing" text in red. A
						// set category uses the application colour.
						if (_category == null)
						{
							textview.SetTextColor(Android.Graphics.Color.Red);
						}
						else
						{
							textview.SetTextColor(Application.TheApplication.ApplicationColor);
						}

						// This definition is kept for the representation liquor switch, which
						// compares its `SelectedValue` against `_liquorCategories`.
						_categoryFieldDefinition = def;

						textview.Click += (sender, e) =>
						{
							SelectCategory();
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
				case CustomFieldControlType.STORE: //Store list
					{
						rootView = LayoutInflater.Inflate(Resource.Layout.custom_field_textinput_control, null);
						subView = rootView.FindViewById<TextInputLayout>(Resource.Id.IDSubView);
						progressBar = rootView.FindViewById<ProgressBar>(Resource.Id.IDTextInputProgressBar);

						rightImageView = rootView.FindViewById<ImageView>(Resource.Id.IDTextInputControlImage);
						rightImageView.SetImageResource(Resource.Drawable.ic_scan);
						if (def.EqualsOcrValue == 1)
						{
							rightImageView.Visibility = ViewStates.Visible;
						}
						else
						{
							rightImageView.Visibility = ViewStates.Invisible;
						}
						rightImageView.Click += (sender, e) =>
							{
								Intent intent = new Intent(this, typeof(TakePhotoActivityPortrait));
								_modifyCft = ((View)((View)sender).Parent).Tag as CustomFieldDefinitionTag;
								CameraFrameCount = 0;
								try
								{
									StartPhotoActivity(Content.AttachmentType.RECEIPT_VERIFICATION);
								}
								catch (Exception ex)
								{
									if (ex.InnerException?.GetType() == typeof(Java.Lang.RuntimeException))
									{
										//could not open camera, check permissions
										AlertDialog.Builder builder = new AlertDialog.Builder(this);
										builder.SetPositiveButton(Android.Resource.String.Ok, (sender2, e2) =>
											{
												((AlertDialog)sender2).Dismiss();
											}
										);
										builder.SetTitle(StringResourceAccessor.GetString("OFFLINE"));
										builder.SetMessage(StringResourceAccessor.GetString("APP_RESTART_WARNING"));
										builder.Show();
									}
									else
									{
										Log.WriteLine(ex.Message);
									}
								}
							};

						var tag = new CustomFieldDefinitionTag() { CustomFieldDefinition = def, SubView = subView, ProgressBar = progressBar, RootView = rootView, RightImageView = rightImageView };

						rootView.Tag = tag;
						cft = tag;

						subView.Hint = def.Placeholder;
						subView.EditText.InputType = InputTypes.Null;
						subView.EditText.Focusable = false;
						subView.EditText.Enabled = !def.Disabled;

						// An already loaded store wins. Otherwise a non-empty `SelectedValue` is
						// looked up through `CoreFacade`, and if that lookup fails the receipt's
						// stored store name is shown. An empty value with no store leaves the
						// field as the layout set it.
						if (_currentStore != null)
						{
							subView.EditText.Text = _currentStore.Name;
						}
						else
						{
							if (!string.IsNullOrEmpty(def.SelectedValue))
							{
								_currentStore = CoreFacade.Instance.GetStore(def.SelectedValue);

								if (_currentStore != null)
								{
									subView.EditText.Text = _currentStore?.Name;
								}
								else
								{
									subView.EditText.Text = _receipt.StoreName;
								}
							}
						}

						subView.EditText.Click += (sender, e) =>
						{
							PickStore();
						};

						_views.Add(def.Id, rootView);

						if (def.Hidden)
							rootView.Visibility = ViewStates.Gone;

						break;
					}
			}

			// Every case that built a view appends it here in call order, including headers,
			// attachments and expense reports, which are not in `_views`. The order of calls to
			// this method therefore sets the on-screen order.
			if (rootView != null)
			{
				_slidingTopViewContentView.AddView(rootView);
			}
		}
	}
}
