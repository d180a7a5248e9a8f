/*
 * Builds the expense report screen's views and keeps their enabled and visible state in step with
 * the report held by `CoreFacade.Instance.ExpenseReportTransaction`. Each setup method inflates or
 * constructs a view, keeps it in a field, binds its click handler through `SetDispatcher`, and
 * hands it to `AddView` with an id. `EnableDisableViews` later reads the read-only flag and the
 * dirty state, switches between the send row and the save-and-send row, and re-binds handlers on
 * the recipient and expense table rows. Text fields mark the screen dirty only once
 * `_activityStarted` is set, so text filled in during setup is not treated as a user edit. The
 * cost center and project pickers are built on the first call and only refreshed on later calls.
 */
using System;
using System.Linq;
using System.Timers;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.droid.Adapters;
using com.torrolix.mobile.resources;
using Java.IO;
using Java.Lang;
using Java.Util;
using Object = Java.Lang.Object;
using ZXing;
using ZXing.Common;

using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using Integer = System.Int32;
using String = System.String;
using Uri = Android.Net.Uri;
using Android.Content.PM;
using Android.Support.Design.Widget;
using Android.Views.InputMethods;
using System.Text;

using static Android.Support.V4.View.ViewPager;
using static Android.Views.View;
using Android.Support.V4.View;
using Android.Database;
using Android.Provider;
using Newtonsoft.Json;
using FL_WK_DroidLayout;

namespace com.torrolix.mobile.droid
{
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity,
        View.IOnClickListener, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        #region enable/dis
        /// <summary>
        /// Safe to call repeatedly: each call re-applies the state to whatever view fields already
        /// exist and skips any that are still null.
        /// </summary>
        protected void EnableDisableViews()
        {
            if (_saveButton != null)
                _saveButton.Visibility = _isDirty || CoreFacade.Instance.ExpenseReportTransaction.IsDirty() ? ViewStates.Gone : ViewStates.Visible;
            if (_lloSaveAndSendButton != null)
                _lloSaveAndSendButton.Visibility = _isDirty || CoreFacade.Instance.ExpenseReportTransaction.IsDirty() ? ViewStates.Visible : ViewStates.Gone;
            if (_etName != null)
                _etName.EditText.Enabled = !_readonly;
            if (_etComment != null)
                _etComment.EditText.Enabled = !_readonly;
            if (_recipientsTableLayout != null)
            {
                // Starts at index 1, so the first child of the recipients table gets no handlers.
                // Only rows from index 1 onward are bound.
                for (int i = 1; i < _recipientsTableLayout.ChildCount; i++)
                {
                    // The `as` cast yields null for children that are not `TableRow`s, and the
                    // null check skips them.
                    Android.Widget.TableRow tableRow = _recipientsTableLayout.GetChildAt(i) as Android.Widget.TableRow;
                    if (tableRow != null && tableRow.ChildCount > 0)
                    {
                        Android.Views.View view2 = tableRow.GetChildAt(0);
                        // Only the add image follows `_readonly` here. The delete image and the
                        // text get their dispatchers without any change to their enabled state.
                        Android.Widget.ImageView iview = view2.FindViewById<Android.Widget.ImageView>(Resource.Id.add);
                        iview.Enabled = !_readonly;
                        SetDispatcher(iview, Resource.Id.add, HandleAddEmail);
                        iview = view2.FindViewById<Android.Widget.ImageView>(Resource.Id.delete);
                        SetDispatcher(iview, Resource.Id.delete, HandleDeleteRecipient);
                        Android.Widget.TextView tv = view2.FindViewById<Android.Widget.TextView>(Resource.Id.text);
                        SetDispatcher(tv, Resource.Id.text, HandleEditEmail);
                    }
                }
            }
            if (_includedExpensesTableLayout != null)
            {
                // Unlike the recipients table, this loop starts at index 0, so every child of the
                // included table is examined.
                for (int i = 0; i < _includedExpensesTableLayout.ChildCount; i++)
                {
                    Android.Widget.TableRow tableRow = _includedExpensesTableLayout.GetChildAt(i) as Android.Widget.TableRow;
                    if (tableRow != null && tableRow.ChildCount > 0)
                    {
                        Android.Views.View view2 = tableRow.GetChildAt(0);
                        Android.Widget.RadioButton radioButton = view2.FindViewById<Android.Widget.RadioButton>(Resource.Id.i_expincluded_radio);
                        radioButton.Enabled = !_readonly;
                        // Reports flagged `IsFtg` cannot move expenses between included and
                        // excluded. For these the radio is hidden and its handler cleared.
                        // Otherwise the exclude handler is bound only when the row's view is
                        // enabled.
                        if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                        {
                            radioButton.Visibility = ViewStates.Gone;
                            SetDispatcher(radioButton, 0, null);
                        }
                        else if (view2.Enabled)
                            SetDispatcher(radioButton, 0, HandleExcludeExpense);
                        else
                        {
                            SetDispatcher(radioButton, 0, null);
                        }
                        // The radio's `Tag` carries the row's root view. The whole row is then
                        // bound to `HandleClickExpense`, so tapping it anywhere opens the expense,
                        // whichever branch above ran.
                        ExpenseActivityContentActivity.Tag tag = radioButton.Tag as ExpenseActivityContentActivity.Tag;
                        if (tag != null)
                        {
                            SetDispatcher(tag.RootView, tag.RootView.Id, HandleClickExpense, true);
                        }
                    }
                }
            }
            // Handlers are re-bound on existing excluded rows only when the report is editable. In
            // read-only mode, and also when the excluded table is still null, the else branch
            // rebuilds the excluded header, table and data instead.
            if (_excludedExpensesTableLayout != null && !_readonly)
            {
                for (int i = 0; i < _excludedExpensesTableLayout.ChildCount; i++)
                {
                    Android.Widget.TableRow tableRow = _excludedExpensesTableLayout.GetChildAt(i) as Android.Widget.TableRow;
                    if (tableRow != null && tableRow.ChildCount > 0)
                    {
                        Android.Views.View view2 = tableRow.GetChildAt(0);
                        Android.Widget.RadioButton radioButton = view2.FindViewById<Android.Widget.RadioButton>(Resource.Id.i_expincluded_radio);
                        radioButton.Enabled = !_readonly;
                        // Excluded rows bind the radio to `OnClickListener`, whereas included rows
                        // use `HandleExcludeExpense`.
                        SetDispatcher(radioButton, 0, OnClickListener);
                        ExpenseActivityContentActivity.Tag tag = radioButton.Tag as ExpenseActivityContentActivity.Tag;
                        if (tag != null)
                        {
                            SetDispatcher(tag.RootView, tag.RootView.Id, HandleClickExpense, true);
                        }
                    }
                }
            }
            else
            {
                SetupExcludedExpensesHeaderUI();
                SetupExcludedExpensesTableUI();
                PopulateExcludedExpensesViewData();
            }

            if (_menu != null)
            {
                IMenuItem attachment = _menu.FindItem(Resource.Id.attachment);
            }
        }
        #endregion

        #region ActivityInformation

        /// <summary>
        /// Without a report message, a plain header titled "ACTIVITY_INFORMATION" is added. With a
        /// message, a header is added that previews the message text and opens the message history
        /// when tapped.
        /// </summary>
        protected void SetupActivityInformationHeaderUI()
        {
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.Message == null)
            {
                View headerView = LayoutInflater.Inflate(Resource.Layout.expense_list_header,_root, false);
                ((TextView)headerView.FindViewById(Resource.Id.titleInformation)).SetText(StringResourceAccessor.GetString("ACTIVITY_INFORMATION").ToUpper(),TextView.BufferType.Normal);
                ((Button)headerView.FindViewById(Resource.Id.bt_comment)).Visibility=ViewStates.Gone;
                AddView(headerView, Resource.Layout.expense_list_header);
            }
            else
            {
                _lloPreviewMessageHistoryButton = (LinearLayout)LayoutInflater.Inflate(Resource.Layout.expense_message_history_button, _root, false);
                ((TextView)_lloPreviewMessageHistoryButton.FindViewById(Resource.Id.titleInformation)).SetText(StringResourceAccessor.GetString("ACTIVITY_INFORMATION").ToUpper(), TextView.BufferType.Normal);
                ((Button)_lloPreviewMessageHistoryButton.FindViewById(Resource.Id.bt_comment)).Visibility = ViewStates.Gone;
                ImageView countIcon = (ImageView)_lloPreviewMessageHistoryButton.FindViewById(Resource.Id.iv_readCount);
                // Picks the white icon variant in dark mode so it stays visible on a dark
                // background.
                int messageHistoryImageId = Helpers.IsDarkMode() ? Resource.Drawable.message_history_read_50_white : Resource.Drawable.message_history_read_50;
                var icon = BitmapFactory.DecodeResource(Resources, messageHistoryImageId);
                // Integer division scales the icon to a third in each dimension. For example, a
                // 150x150 resource becomes 50x50, and 100x100 becomes 33x33.
                var bitmapOut = Bitmap.CreateScaledBitmap(icon, icon.Width / 3, icon.Height / 3, true);
                countIcon.SetImageBitmap(bitmapOut);
                // Both the icon and the preview text dispatch to `HandleMessageHistoryPreview`
                // under id 102, so either one opens the history.
                SetDispatcher(countIcon, 102, HandleMessageHistoryPreview, true);
                _previewMessageHistoryButton = (TextView)_lloPreviewMessageHistoryButton.FindViewById(Resource.Id.tv_readCount);
                String message = CoreFacade.Instance.ExpenseReportTransaction.Report.Message.Text;
                // Newlines become spaces so that a multi-line message shows as one continuous run
                // of text in the preview line.
                _previewMessageHistoryButton.SetText(message.Replace("\n"," "), TextView.BufferType.Normal);
                SetDispatcher(_previewMessageHistoryButton, 102, HandleMessageHistoryPreview, true);
                AddView(_lloPreviewMessageHistoryButton, 102);
            }
        }
        #endregion

        #region Input fields

        /// <summary>
        /// The purpose field writes straight into the report's `Name` on each change, and also
        /// keeps a copy in `_name`.
        /// </summary>
        protected void SetupNameUI()
        {
            View nameView = LayoutInflater.Inflate(Resource.Layout.generic_text_edit, _root, false);
            _etName = nameView.FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til);
            _etName.Hint = StringResourceAccessor.GetString("PURPOSE_DESCRIPTION");
            _etName.EditText.InputType = Android.Text.InputTypes.TextFlagCapSentences | Android.Text.InputTypes.ClassText;
            _etName.EditText.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) =>
            {
                // Returning early when the text already equals the report name avoids a redundant
                // write. It also avoids a dirty mark when the same value is set into the field
                // programmatically.
                if (CoreFacade.Instance.ExpenseReportTransaction.Report.Name == e.Editable.ToString())
                    return;
                _name = e.Editable.ToString();
                CoreFacade.Instance.ExpenseReportTransaction.Report.Name = _name;
                // Edits made before `_activityStarted` is set, such as filling the field from the
                // report during setup, do not make the screen dirty.
                if (_activityStarted)
                    SetDirty(true);
            };
            Helpers.SetupBranding(_etName, pk, this);
            // The `Tag` records `Resource.Id.keyboard` as this field's `ViewId`. The amount field
            // uses `Resource.Id.calculator` instead.
            ExpenseActivityContentActivity.Tag tag = new ExpenseActivityContentActivity.Tag();
            tag.ViewId = Resource.Id.keyboard;
            _etName.Tag = tag;
            AddView(nameView, Resource.Layout.generic_text_edit);
        }

        /// <summary>
        /// Unlike the name field, the comment is kept only in `_comment`. This handler does not
        /// write it into the report.
        /// </summary>
        protected void SetupCommentUI()
        {
            View commentView = LayoutInflater.Inflate(Resource.Layout.generic_text_edit, _root, false);
            _etComment = commentView.FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til);
            _etComment.Hint = StringResourceAccessor.GetString("COMMENT");
            _etComment.EditText.InputType = Android.Text.InputTypes.TextFlagCapSentences | Android.Text.InputTypes.ClassText;
            Helpers.SetupBranding(_etComment, pk, this);
            _etComment.EditText.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) =>
            {
                // Comparing against `_comment` stops unchanged text from marking the screen dirty.
                if (_comment == e.Editable.ToString())
                    return;
                _comment = e.Editable.ToString();
                if (_activityStarted)
                    SetDirty(true);
            };
            ExpenseActivityContentActivity.Tag tag = new ExpenseActivityContentActivity.Tag();
            tag.ViewId = Resource.Id.keyboard;
            _etComment.Tag = tag;
            AddView(commentView, Resource.Layout.generic_text_edit);
        }

        /// <summary>
        /// The total is display-only: its inner edit text is disabled, so the user cannot type into
        /// it.
        /// </summary>
        protected void SetupTotalAmountUI()
        {
            View amountView = LayoutInflater.Inflate(TOTAL_AMOUNT_VIEW_ID, _root, false);
            _etTotalAmount = amountView.FindViewById<FloatLabeledEditText>(Resource.Id.fletTotalAmount);

            _etTotalAmount.SetHint(StringResourceAccessor.GetString("TOTAL_AMOUNT"));

            _etTotalAmount.GetEditText().Enabled = false;

            ExpenseActivityContentActivity.Tag tag = new ExpenseActivityContentActivity.Tag();
            tag.ViewId = Resource.Id.calculator;
            _etTotalAmount.Tag = tag;
            AddView(amountView, TOTAL_AMOUNT_VIEW_ID);
        }

        #endregion

        #region Save button

        /// <summary>
        /// Builds the send row: a 5dp darker-gray band framed by 1px lines, then the 40dp-high
        /// button, then another 1px line.
        /// </summary>
        protected void SetupSaveUI()
        {
            _lloSaveButton = new LinearLayout(this);
            _lloSaveButton.Orientation = Android.Widget.Orientation.Vertical;
            AddDivider(5, Resource.Color.abs__darker_gray, _lloSaveButton, true, true);
            _saveButton = new Android.Widget.TextView(this);
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg && !CoreFacade.Instance.ExpenseReportTransaction.Report.BillingArrivedAndIsCompleted)
            {
                _saveButton.TextFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("WAITING_FOR_INVOICE").ToUpper(), Assets, "H");
                _saveButton.SetTextColor(Helpers.IsDarkMode() ? Color.White : Color.Black);
            }
            else
            {
                _saveButton.TextFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("ACTION_SEND_REPORT").ToUpper(), Assets, "H");
                if (pk != null && pk.AccentColor != null)
                {
                    // `Color.ParseColor` throws on a string it cannot parse. The empty catch then
                    // leaves the default text color, so a bad brand color never stops the screen
                    // from building.
                    try
                    {
                        _saveButton.SetTextColor(Color.ParseColor(pk.AccentColor));
                    }
                    catch
                    {
                    }
                }
            }
            _saveButton.Gravity = GravityFlags.Center;
            // The button is 40dp tall, converted to pixels for the current screen density, and
            // fills the parent's width.
            var layoutParams = new AbsListView.LayoutParams (AbsListView.LayoutParams.FillParent, (int)ScreenMetrics.DpToPixels(40, this));
            _saveButton.LayoutParameters = layoutParams;
            _saveButton.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg && !CoreFacade.Instance.ExpenseReportTransaction.Report.BillingArrivedAndIsCompleted)
                SetDispatcher(_saveButton, SAVE_VIEW_ID, null, true);
            else
                SetDispatcher(_saveButton, SAVE_VIEW_ID, HandleSendReport, true);
            _lloSaveButton.AddView(_saveButton);
            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, _lloSaveButton);
            AddView(_lloSaveButton, SAVE_VIEW_ID);
        }

        /// <summary>
        /// The save-and-send row is the counterpart to the send row. `EnableDisableViews` shows it
        /// only while the screen or transaction is dirty.
        /// </summary>
        protected void SetupSaveAndSendUI()
        {
            _lloSaveAndSendButton = new LinearLayout(this);
            _lloSaveAndSendButton.Orientation = Android.Widget.Orientation.Vertical;
            AddDivider(5, Resource.Color.abs__darker_gray, _lloSaveAndSendButton, false, true);
            _saveAndSendButton = new Android.Widget.TextView(this);
            // For `IsFtg` reports the button only saves, labelled "SAVE" and bound to
            // `HandleSaveReportAsync`. Other reports get a combined "SAVE & SEND" label and
            // `HandleSaveAndSendReportAsync`.
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
            {
                _saveAndSendButton.TextFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("SAVE").ToUpper(), Assets, "H");
            }
            else
            {
                _saveAndSendButton.TextFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("SAVE").ToUpper()+" & "+StringResourceAccessor.GetString("ACTION_SEND_REPORT").ToUpper(), Assets, "H");                
            }
            _saveAndSendButton.Gravity = GravityFlags.Center;
            var layoutParams = new AbsListView.LayoutParams(AbsListView.LayoutParams.FillParent, (int)ScreenMetrics.DpToPixels(40, this));
            _saveAndSendButton.LayoutParameters = layoutParams;
            if (pk != null && pk.AccentColor != null)
            {
                try
                {
                    _saveAndSendButton.SetTextColor(Color.ParseColor(pk.AccentColor));
                }
                catch
                {
                }
            }
            // The background is always the light holo blue color resource, whatever the dark-mode
            // setting.
            _saveAndSendButton.SetBackgroundColor(ApplicationContext.Resources.GetColor(Resource.Color.abs__holo_blue_light));
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                SetDispatcher(_saveAndSendButton, SAVE_AND_SEND_VIEW_ID, HandleSaveReportAsync, true);
            else
                SetDispatcher(_saveAndSendButton, SAVE_AND_SEND_VIEW_ID, HandleSaveAndSendReportAsync, true);
            _lloSaveAndSendButton.AddView(_saveAndSendButton);
            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, _lloSaveAndSendButton);
            AddView(_lloSaveAndSendButton, SAVE_AND_SEND_VIEW_ID);
        }
        /// <summary>
        /// Same layout as the other action rows: a framed 5dp band, then a 40dp button bound to
        /// `HandlePreviewReport` under id 102.
        /// </summary>
        protected void SetupPreviewUI()
        {
            _lloPreviewButton = new LinearLayout(this);
            _lloPreviewButton.Orientation = Android.Widget.Orientation.Vertical;
            AddDivider(5, Resource.Color.abs__darker_gray, _lloPreviewButton, false, true);
            _previewButton = new Android.Widget.TextView(this);
            _previewButton.TextFormatted = Helpers.ToSpannableString(StringResourceAccessor.GetString("PREVIEW").ToUpper(), Assets, "H");
            _previewButton.Gravity = GravityFlags.Center;
            var layoutParams = new AbsListView.LayoutParams(AbsListView.LayoutParams.FillParent, (int)ScreenMetrics.DpToPixels(40, this));
            _previewButton.LayoutParameters = layoutParams;
            if (pk != null && pk.AccentColor != null)
            {
                try
                {
                    _previewButton.SetTextColor(Color.ParseColor(pk.AccentColor));
                }
                catch
                {
                }
            }
            _previewButton.SetBackgroundColor(Helpers.IsDarkMode() ? Color.Black : Color.White);

            SetDispatcher(_previewButton, 102, HandlePreviewReport, true);
            _lloPreviewButton.AddView(_previewButton);
            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, _lloPreviewButton);
            AddView(_lloPreviewButton, 102);
        }
        /// <summary>
        /// The row uses the same structure as the send row, with a 1px line both above and below
        /// the band. The background is white in every mode.
        /// </summary>
        protected void SetupNewExpenseUI()
        {
            _lloNewExpenseButton = new LinearLayout(this);
            _lloNewExpenseButton.Orientation = Android.Widget.Orientation.Vertical;            
            AddDivider(5, Resource.Color.abs__darker_gray, _lloNewExpenseButton, true, true);
            Android.Widget.TextView _newExpenseButton = new Android.Widget.TextView(this);
            _newExpenseButton.Text = StringResourceAccessor.GetString("ACTION_NEW_EXPENSE").ToUpper();
            _newExpenseButton.Gravity = GravityFlags.Center;            
            var layoutParams = new AbsListView.LayoutParams(AbsListView.LayoutParams.FillParent, (int)ScreenMetrics.DpToPixels(40, this));
            _newExpenseButton.LayoutParameters = layoutParams;
            if (pk != null && pk.AccentColor != null)
            {
                try
                {
                    _newExpenseButton.SetTextColor(Color.ParseColor(pk.AccentColor));
                }
                catch
                {
                }
            }
            _newExpenseButton.SetBackgroundColor(Color.White);
            SetDispatcher(_newExpenseButton, NEWEXPENSE_VIEW_ID, HandleNewExpense, true);
            _lloNewExpenseButton.AddView(_newExpenseButton);
            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, _lloNewExpenseButton);
            AddView(_lloNewExpenseButton, NEWEXPENSE_VIEW_ID);
        }
        /// <summary>
        /// This overload takes the height in dp and converts it to pixels. It can also add 1px
        /// hairlines before and after the band. For example, `AddDivider(5, color, parent, true,
        /// true)` appends three children: a 1px line, a 5dp band and another 1px line.
        /// </summary>
        private void AddDivider(float dpHeight, int color, Android.Views.ViewGroup parent, bool topLine, bool bottomLine)
        {
            // The three-argument call resolves to the pixel overload below, so the hairline is
            // exactly 1px on every density.
            if (topLine)
                AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, parent);

            var tv = new LinearLayout(this);
            tv.SetBackgroundResource(color);
            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(dpHeight, this));
            tv.LayoutParameters = layoutParams;
            parent.AddView(tv);

            if (bottomLine)
                AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.LightGray : Resource.Color.ABS__darker_gray, parent);
        }
        /// <summary>
        /// The height is used as raw pixels with no dp conversion, and the divider is appended
        /// after the parent's existing children.
        /// </summary>
        private void AddDivider(int pxHeight, int color, Android.Views.ViewGroup parent)
        {
            var tv = new LinearLayout(this);
            tv.SetBackgroundResource(color);
            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, pxHeight);
            tv.LayoutParameters = layoutParams;
            parent.AddView(tv);
        }
        /// <summary>
        /// Same as the pixel overload, except the divider is inserted at `index`, shifting any
        /// later children down by one.
        /// </summary>
        private void AddDividerAt(int pxHeight, int color, Android.Views.ViewGroup parent, int index)
        {
            var tv = new LinearLayout(this);
            tv.SetBackgroundResource(color);
            var layoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, pxHeight);
            tv.LayoutParameters = layoutParams;
            parent.AddView(tv, index);
        }
        #endregion

        /// <summary>
        /// Rebuilds `_recipients` from the report's semicolon-separated `Recipients` string. A null
        /// string leaves the list empty.
        /// </summary>
        private void InitializeRecipients()
        {
            _recipients.Clear();
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.Recipients != null)
            {
                String[] recipients = CoreFacade.Instance.ExpenseReportTransaction.Report.Recipients.Split(';');
                foreach (string recipient in recipients)
                {
                    if (recipient.Length > 0)
                    {
                        Recipient r = new Recipient();
                        r.EMail = recipient;
                        // `_unique_recipient_id` is not reset here. Identifiers keep increasing
                        // across calls, so rebuilding the list never reuses an identifier from an
                        // earlier build.
                        r.Identifier = _unique_recipient_id++;
                        _recipients.Add(r);
                    }
                }
            }
        }


        /// <summary>
        /// Does nothing unless cost centers are in use and at least one is loaded.
        /// </summary>
        protected void SetupCostCenterUI()
        {
            if (!_usesCostCenters || _costCenters == null || _costCenters.Count == 0)
                return;

            bool isNew = false;
            // The view, the delete icon, the touch listener and the branding are created only on
            // the first call. Later calls reuse `_tilCostCenter` and just re-apply the hint and
            // input settings.
            if (_tilCostCenter == null)
            {
                _costCenterView = LayoutInflater.Inflate(Resource.Layout.generic_text_edit, null);
                isNew = true;

                _tilCostCenter = _costCenterView.FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til);

                _costCenterDeleteImage = this.Resources.GetDrawable(Resource.Drawable.x_grey);
                // `SetCompoundDrawables` draws with the bounds already set on the drawable, so the
                // icon is sized here to 25dp square before it is attached as the right-hand
                // drawable.
                _costCenterDeleteImage.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(25, this), (int)ScreenMetrics.DpToPixels(25, this));
                _tilCostCenter.EditText.SetCompoundDrawables(null, null, _costCenterDeleteImage, null);
                // Touches on the field go to this activity's `OnTouch`, as it implements
                // `View.IOnTouchListener`.
                _tilCostCenter.EditText.SetOnTouchListener(this);

                Helpers.SetupBranding(_tilCostCenter, pk, this);
            }

            _tilCostCenter.Hint = StringResourceAccessor.GetString("COST_CENTER");
            // The null input type and `Focusable = false` stop the keyboard from opening. The
            // field then behaves like a button that opens the option dialog.
            _tilCostCenter.EditText.InputType = Android.Text.InputTypes.Null;
            _tilCostCenter.EditText.Focusable = false;

            if (isNew)
            {
                // The `Tag` marks this field as the cost center selector, so handlers shared with
                // the project field can tell the two apart.
                _tilCostCenter.EditText.Tag = new com.torrolix.mobile.droid.ExpenseActivityContentActivity.CostCenterAndProjectSpinnerTag() { SelType = ExpenseActivityContentActivity.CostCenterAndProjectSpinnerTag.SelectionType.COSTCENTER };

                // The click handler is attached only when the view is new. Calling setup again
                // does not stack a second handler.
                _tilCostCenter.EditText.Click += (object sender, EventArgs e) =>
                {
                    Helpers.HideSoftKeyboard(this);
                    DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this);
                    // The dialog lists cost center names in `_costCenters` order. It preselects
                    // the current choice, or the first entry when nothing is chosen yet (a
                    // selection of -1 becomes 0).
                    dialogHelper.AskForOption(StringResourceAccessor.GetString("COST_CENTER"), _costCenters.Select(val => val.Name).ToArray(), _spinnerSelectionCostCenter < 0 ? 0 : _spinnerSelectionCostCenter, (DialogHelper.SingleChoiceResult result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // A negative selection, or any result other than OK, leaves both the
                            // stored index and the field text unchanged.
                            if (result.Selected >= 0)
                            {
                                _spinnerSelectionCostCenter = result.Selected;
                                // The selected index maps straight into `_costCenters` because the
                                // names array was built from that list in the same order.
                                CostCenter val = _costCenters[result.Selected];
                                _tilCostCenter.EditText.Text = val.Name;
                                SetDirty(true);
                            }
                        }
                    });
                };

                AddView(_costCenterView, 0);
            }
        }

        /// <summary>
        /// Mirrors `SetupCostCenterUI` for projects: it returns early unless projects are used and
        /// loaded, builds the view once, and reuses it afterwards.
        /// </summary>
        protected void SetupProjectUI()
        {
            if (!_usesProjects || _projects == null || _projects.Count == 0)
                return;

            bool isNew = false;

            if (_tilProject == null)
            {
                _projectView = LayoutInflater.Inflate(Resource.Layout.generic_text_edit, null);
                isNew = true;

                _tilProject = _projectView.FindViewById<Android.Support.Design.Widget.TextInputLayout>(Resource.Id.til);

                _projectDeleteImage = this.Resources.GetDrawable(Resource.Drawable.x_grey);
                _projectDeleteImage.SetBounds(0, 0, (int)ScreenMetrics.DpToPixels(25, this), (int)ScreenMetrics.DpToPixels(25, this));
                _tilProject.EditText.SetCompoundDrawables(null, null, _projectDeleteImage, null);
                _tilProject.EditText.SetOnTouchListener(this);

                Helpers.SetupBranding(_tilProject, pk, this);
            }


            _tilProject.Hint = StringResourceAccessor.GetString("PROJECT");
            _tilProject.EditText.InputType = Android.Text.InputTypes.Null;
            // As with cost centers, the field cannot take focus or typed input and acts only as a
            // trigger for the project picker.
            _tilProject.EditText.Focusable = false;

            if (isNew)
            {
                // The `Tag` marks this field as the project selector.
                _tilProject.EditText.Tag = new com.torrolix.mobile.droid.ExpenseActivityContentActivity.CostCenterAndProjectSpinnerTag() { SelType = ExpenseActivityContentActivity.CostCenterAndProjectSpinnerTag.SelectionType.PROJECT };

                _tilProject.EditText.Click += (object sender, EventArgs e) =>
                {
                    Helpers.HideSoftKeyboard(this);
                    DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this);
                    // Preselects the current project, or the first one when
                    // `_spinnerSelectionProject` is still negative.
                    dialogHelper.AskForOption(StringResourceAccessor.GetString("PROJECT"), _projects.Select(val => val.Name).ToArray(), _spinnerSelectionProject < 0 ? 0 : _spinnerSelectionProject, (DialogHelper.SingleChoiceResult result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            if (result.Selected >= 0)
                            {
                                _spinnerSelectionProject = result.Selected;
                                // The index refers to `_projects` because the option names were
                                // taken from that list in order.
                                Project val = _projects[result.Selected];
                                _tilProject.EditText.Text = val.Name;
                                SetDirty(true);
                            }
                        }
                    });
                };

                // This is reached only on the first successful call, so the project view is added
                // to the screen once.
                AddView(_projectView, 0);
            }
        }

    }
}
