/*
 * Lays out the attachment grid and runs the save and delete flows for a receipt or an expense
 * record, plus the dirty-state handling that reveals the save controls. SaveReceipt and
 * SaveExpense follow the same path: hide the keyboard, stop any running OCR, prepare attachment
 * content that has no data yet, reset negative identifiers to 0, hand the model to CoreFacade,
 * then set the activity result, call Finish and delete temporary content files. Both share
 * _progressDlg, which every early exit dismisses. DeleteExpense can ask for confirmation before
 * DoDeleteExpense marks the item DELETED and persists it. SetValue and SetListValue call SetDirty
 * before writing a field value through CoreFacade.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using Java.Lang;
using Exception = System.Exception;
using File = Java.IO.File;
using Object = Java.Lang.Object;
using Uri = Android.Net.Uri;
using Android.Net;
using Android.Media;
using Android.Provider;
using Android.Graphics.Drawables;
using Com.Sothree.Slidinguppanel;

namespace com.torrolix.mobile.droid
{
    public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        #region attachments grid

        /// <summary>
        /// Splits the screen width into whole item columns with two spaces per item, one on each
        /// side, kept between 5 and 10 dp. Example at 3 px per dp on a 1080 px screen: items are
        /// 154 px wide, 1080 / 154 gives 7 per row with 2 px left over, 2 / 14 spaces gives 0 px,
        /// which is under the 15 px minimum. So the row drops to 6 items, 156 px remain, and each
        /// space is 156 / 12 = 13 px.
        /// </summary>
        protected void InitAttachmentGridLayoutMeasurements()
        {
            int minSpaceInBetweenItems = (int)ScreenMetrics.DpToPixels(5, this);
            _widthPerItem = (int)ScreenMetrics.DpToPixels(51.5f, this);
            _heightPerItem = (int)ScreenMetrics.DpToPixels(94, this);
            Display display = WindowManager.DefaultDisplay;
            Point size = new Point();
            display.GetSize(size);
            int width = size.X;
            // Integer division gives the whole items that fit, and the modulo below gives the
            // pixels left over for spacing.
            _itemsPerRow = width / _widthPerItem;
            int remainingWidthAfterFittingItems = width % _widthPerItem;

            int items_per_row_with_spaces = _itemsPerRow * 2;
            _eachSpaceWidth = remainingWidthAfterFittingItems / items_per_row_with_spaces;

            if (_eachSpaceWidth < minSpaceInBetweenItems) // we now need to scale the items!
            {
                // Only one item is dropped, so the recomputed spacing can still be below the
                // minimum, as in the 13 px example.
                _itemsPerRow--;
                items_per_row_with_spaces = _itemsPerRow * 2;
                remainingWidthAfterFittingItems = width - _itemsPerRow * _widthPerItem;
                _eachSpaceWidth = remainingWidthAfterFittingItems / items_per_row_with_spaces;
            }

            int maxSpaceInBetweenItems = (int)ScreenMetrics.DpToPixels(10, this);
            // Uses the space count after any decrement, so it matches the current _itemsPerRow.
            int spaceToFill = items_per_row_with_spaces * maxSpaceInBetweenItems;
            // When spacing would exceed 10 dp, the spacing is capped and the pixels over the cap
            // are shared evenly across the items, making each item wider.
            if (_eachSpaceWidth > maxSpaceInBetweenItems)
            {
                //scale up items
                int totalWidthDiff = remainingWidthAfterFittingItems - spaceToFill;
                int scaleUpAmt = totalWidthDiff / _itemsPerRow;
                _widthPerItem = _widthPerItem + scaleUpAmt;
                _eachSpaceWidth = maxSpaceInBetweenItems;
            }
        }
        #endregion

        /// <summary>
        /// Saves _receipt through CoreFacade and closes the activity with a result. It returns
        /// false and leaves the activity open when content preparation fails or throws.
        /// </summary>
        private async Task<bool> SaveReceipt()
        {
            Helpers.HideSoftKeyboard(this);

            // A non-null token source means OCR is still running, so it is stopped before the
            // receipt is saved.
            if (_ocrCancellationTokenSource != null)
            {
                StopOCR();
            }

            // The completion source is set and awaited at once, so the method simply returns the
            // bool it was set with.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // store
            if (_currentStore != null)
            {
                // A store with an Id is linked by copying its fields onto the receipt. A store
                // without an Id is attached as a whole object.
                if (!string.IsNullOrEmpty(_currentStore.Id))
                {
                    _receipt.StoreIdentifier = _currentStore.Id;
                    _receipt.StoreName = _currentStore.Name;
                    _receipt.StoreIconUrl = _currentStore.StoreLogoUrl;
                    _receipt.StoreIdentifier = _currentStore.Id;
                    _receipt.StoreFoursquareId = _currentStore.FoursquareId;
                }
                else
                {
                    _receipt.Store = _currentStore; // this result in a temporary store, meaning only stored in the receipt
                }
            }

            // content adjustments
            if (_receipt.Content != null && !CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
            {
                // Content is not prepared here while an expense report transaction is open.
                foreach (Content content in _receipt.Content)
                {
                    try
                    {
                        // Content needs its data prepared when it has no Data and no server-side
                        // copy. For the receipt image the server copy is the receipt's render URL;
                        // for an attachment it is the content's own share URL.
                        if ((content.Type == Content.AttachmentType.RECEIPT && string.IsNullOrEmpty(content.Data) && string.IsNullOrEmpty(_receipt.ReceiptRenderUrl)) ||
                            (content.Type == Content.AttachmentType.ATTACHMENT && string.IsNullOrEmpty(content.Data) && string.IsNullOrEmpty(content.ShareUrl)))
                        {
                            // A false result aborts the whole save: the dialog is dismissed and
                            // nothing is written to the model.
                            if (!await PrepareContentDataBeforeSave(content, true))
                            {
                                tcs.SetResult(false);
                                _progressDlg.Dismiss();
                                return await tcs.Task;
                            }
                        }

                        // If the save goes successfull, we need to update the image filename to lose the path
                        if (content.FileName.Contains('/'))
                        {
                            content.FileName = new Java.IO.File(content.FileName).Name;
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.SetResult(false);
                        _progressDlg.Dismiss();
                        Toast.MakeText(this, string.Format("Error: {0}", e.Message), ToastLength.Short).Show();
                        return await tcs.Task;
                    }

                    // Negative identifiers are reset to 0 before the content is handed to
                    // CoreFacade.
                    if (content.Identifier < 0)
                    {
                        content.Identifier = 0;
                    }
                }
            }

            // Tags are normalised only for receipts: a negative identifier becomes 0 and its Id is
            // cleared.
            if (_containerType == CustomFieldContainerType.RECEIPT)
            {
                foreach (Tag tag in _receipt.Tags)
                {
                    if (tag.Identifier < 0)
                    {
                        tag.Identifier = 0;
                        tag.Id = null;
                    }
                }
            }

            // save to model data
            if (_newExpense)
            {
                // A new receipt is added. An existing one is updated locally if CoreFacade knows
                // its Identifier; otherwise it is sent through UpdateRemoteReceipt while the
                // progress dialog is shown.
                CoreFacade.Instance.AddReceipt(_receipt);
            }
            else
            {
                if (CoreFacade.Instance.GetReceipt(_receipt.Identifier) != null)
                {
                    CoreFacade.Instance.UpdateReceipt(_receipt);
                }
                else
                {
                    // When this receipt was created in an ExportReceipt sharing from iG, the receipt is stored only in memory,
                    // and we should not try to save it.
                    _progressDlg.Show();
                    await CoreFacade.Instance.UpdateRemoteReceipt(_receipt);
                    _progressDlg.Dismiss();
                }
            }

            // The caller receives the changed flag, the receipt Id (which may be null) and whether
            // it was new.
            Intent intent = new Intent();
            intent.PutExtra("param_receipt_changed", true);
            intent.PutExtra("param_receipt_id", _receipt?.Id);
            intent.PutExtra("param_receipt_new", _newExpense);
            SetResult(Result.Ok, intent);
            // Finish only asks for the activity to close, so the temporary-file cleanup below
            // still runs.
            Finish();

            // clean temporary content files
            if (_receipt.Content != null)
            {
                RemoveContentTemporaryFiles(_receipt.Content);
            }

            tcs.SetResult(true);
            return await tcs.Task;
        }

        /// <summary>
        /// Validates custom fields and representation guests, then saves _record through
        /// CoreFacade. It returns false whenever validation, a warning prompt, content preparation
        /// or the update step stops the save.
        /// </summary>
        private async Task<bool> SaveExpense()
        {

            Helpers.HideSoftKeyboard(this);

            if (_ocrCancellationTokenSource != null)
            {
                StopOCR();
            }

            var tcs = new TaskCompletionSource<bool>();

            // Please wait, dialog while verifying settings
            _progressDlg.Show();
            // The progress dialog stays up during validation, so every exit path below dismisses
            // it.
            if (!await CheckCustomFields())
            {
                _progressDlg.Dismiss();
                tcs.SetResult(false);
                return await tcs.Task;
            }

            // In case of representation...
            if (!string.IsNullOrEmpty(_categoryId))
            {
                ExpenseCategory category = CoreFacade.Instance.GetExpenseCategory(_categoryId);
                if (category != null && category.CategoryType == ExpenseCategoryType.REPRESENTATION)
                {
                    // Check if number of guest is 1 or less and if yes give a warning
                    // Number of guests could be set in the participant list or in the governmental reprentation dialog
                    if (_record.Representation == null || !_record.Representation.GuestListAttached)
                    {
                        if (_record.Representation == null || _record.Representation.Guests == null ||
                            _record.Representation.Guests.FindAll(obj => !obj.Delete).Count < 2)
                        {
                            var cont = await AskWarningContinue(StringResourceAccessor.GetString("REPRESENTATION_GUEST_WARNING"));
                            if (!cont)
                            {
                                tcs.SetResult(false);
                                _progressDlg.Dismiss();
                                return await tcs.Task;
                            }
                        }
                        // Check guests without name. List view should have been saved so just loop the list to check.
                        if (_record.Representation != null && _record.Representation.Guests != null)
                        {
                            // Any guest with an empty name stops the save with an error alert.
                            foreach (Guest guest in _record.Representation.Guests)
                            {
                                if (string.IsNullOrEmpty(guest.Name))
                                {
                                    new Helpers.Alert(StringResourceAccessor.GetString("REPRESENATION_PARTICIPANT_NAME_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                                    tcs.SetResult(false);
                                    _progressDlg.Dismiss();
                                    return await tcs.Task;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Check if number of guest is 1 or less and if yes give a warning
                        // Number of guests could be set in the participant list or in the governmental reprentation dialog
                        if (_record.Representation == null || _record.Representation.NumberOfGuests < 2)
                        {
                            var cont = await AskWarningContinue(StringResourceAccessor.GetString("REPRESENTATION_GUEST_WARNING"));
                            if (!cont)
                            {
                                tcs.SetResult(false);
                                _progressDlg.Dismiss();
                                return await tcs.Task;
                            }
                        }
                        // Remove potential records in list if number of guest > 2
                        if (_record.Representation != null && _record.Representation.Guests != null)
                        {
                            // Walks the list backwards so that Remove does not shift entries still
                            // to be visited. Guests with Identifier > 0 are flagged Delete; the
                            // others are removed. Example for identifiers [5, -1, 0]: 0 and -1 are
                            // removed, and 5 is flagged.
                            for (var index = _record.Representation.Guests.Count - 1; index >= 0; index--)
                            {
                                var g = _record.Representation.Guests[index];
                                if (g.Identifier > 0)
                                {
                                    g.Delete = true;
                                }
                                else
                                {
                                    _record.Representation.Guests.Remove(g);
                                }
                            }
                        }
                    }
                }
            }


            // If this should be added to a report then we need to complete the report.
            if (_newExpenseReport != null)
            {
                // A pending new report is added before the record that refers to it is saved.
                CoreFacade.Instance.AddExpenseReport(_newExpenseReport);
            }

            // Content is skipped only when a transaction is open and both KeepNewInMemory and
            // KeepUpdatesInMemory are true. Example: in a transaction with KeepNewInMemory true
            // and KeepUpdatesInMemory false, the content is still processed.
            if (_record.ReceiptVerification.Content != null && (!CoreFacade.Instance.ExpenseReportTransaction.InTransaction || !CoreFacade.Instance.ExpenseReportTransaction.KeepNewInMemory || !CoreFacade.Instance.ExpenseReportTransaction.KeepUpdatesInMemory)) // while in report transaction we need to save image only in save files operation
            {
                foreach (Content content in _record.ReceiptVerification.Content)
                {
                    try
                    {
                        // Same preparation rule as for receipts, but the receipt image is checked
                        // against the verification's render URL.
                        if ((content.Type == Content.AttachmentType.RECEIPT_VERIFICATION && string.IsNullOrEmpty(content.Data) && string.IsNullOrEmpty(_record.ReceiptVerification.ReceiptRenderUrl))
                            || (content.Type == Content.AttachmentType.ATTACHMENT && string.IsNullOrEmpty(content.Data) && string.IsNullOrEmpty(content.ShareUrl)))
                        {
                            if (!await PrepareContentDataBeforeSave(content, true))
                            {
                                tcs.SetResult(false);
                                _progressDlg.Dismiss();
                                return await tcs.Task;
                            }
                        }

                        // If the save goes successfull, we need to update the image filename to lose the path
                        if (content.FileName.Contains('/'))
                        {
                            content.FileName = new Java.IO.File(content.FileName).Name;
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.SetResult(false);
                        _progressDlg.Dismiss();
                        Toast.MakeText(this, string.Format("Error: {0}", e.Message), ToastLength.Short).Show();
                        return await tcs.Task;
                    }

                    if (content.Identifier < 0)
                    {
                        content.Identifier = 0;
                    }
                }
            }

            // save to model data
            if (_newExpense)
            {
                // A new record is added directly; an existing one goes through
                // UpdateExpenseRecordAsync.
                CoreFacade.Instance.AddExpenseRecord(_record);
            }
            else
            {
                var record = await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record);
                // A null record means the update did not go through, so the activity closes with
                // Canceled and the method returns false.
                if (record == null)
                {
                    SetResult(Result.Canceled);
                    Finish();
                    tcs.SetResult(false);
                    await tcs.Task;
                    return false;
                }
            }

            tcs.SetResult(true);

            var result = await tcs.Task;
            // The dialog is dismissed only after the task completes, just before the result intent
            // is built.
            _progressDlg.Dismiss();
            Intent intent = new Intent();
            intent.PutExtra("param_expenserecord_changed", true);
            intent.PutExtra("param_expense_record_id", _record.Id);
            SetResult(Result.Ok, intent);
            Finish();

            // Uses the null-conditional operator, unlike the earlier loop over the same content,
            // which reads ReceiptVerification without it.
            if (_record.ReceiptVerification?.Content != null)
            {
                RemoveContentTemporaryFiles(_record.ReceiptVerification.Content);
            }
            return result;
        }

        /// <summary>
        /// Deletes, from storage, the files of content with a negative identifier, using its
        /// FileName as the path. It does nothing while an expense report transaction is open. A
        /// failed delete is logged and the loop moves on to the next item.
        /// </summary>
        private void RemoveContentTemporaryFiles(List<Content> contentList)
        {
            if (!CoreFacade.Instance.ExpenseReportTransaction.InTransaction)
            {
                for (int i = contentList.Count - 1; i >= 0; i--)
                {
                    Content c = contentList[i];
                    if (c.Identifier < 0)
                    {
                        try
                        {
                            var temporaryFile = new File(c.FileName);
                            if (temporaryFile.Exists())
                            {
                                temporaryFile.Delete();
                            }
                        }
                        catch (Exception)
                        {
                            Utilities.WriteLine("Unable to delete temporary content file {0}", c.FileName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the callback-based confirmation dialog into an awaitable result. OK gives true;
        /// any other dialog result gives false.
        /// </summary>
        protected async Task<bool> AskWarningContinue(string message)
        {
            var tcs = new TaskCompletionSource<bool>();
            var _dialogHelper = new DialogHelper(SupportFragmentManager, this);
            _dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), message,
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), async result =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK) {
                            tcs.SetResult(true);
                        }
                        else {
                            tcs.SetResult(false);
                        }
                    });
            return await tcs.Task;
        }
        /// <summary>
        /// With warn set, the confirmation text depends on the container type, and only OK proceeds
        /// to the deletion. Without warn, the item is deleted at once.
        /// </summary>
        private void DeleteExpense(bool warn = true)
        {
            if (warn)
            {
                var _dialogHelper = new DialogHelper(SupportFragmentManager, this);
                _dialogHelper.AskForConfirmation(StringResourceAccessor.GetString("WARNING"), _containerType == CustomFieldContainerType.EXPENSE_RECORD ? StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_RECORD") : StringResourceAccessor.GetString("CONFIRM_REMOVE_RECEIPT"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), result =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            DoDeleteExpense();
                        }
                    });
            }
            else
            {
                DoDeleteExpense();
            }

        }

        /// <summary>
        /// For expense records the DELETED status is persisted with UpdateExpenseRecordAsync, and a
        /// null result closes the activity with Canceled. Receipts are marked DELETED and changed,
        /// then updated locally or remotely. The result intent then carries the deleted flag.
        /// </summary>
        private async void DoDeleteExpense()
        {
            Intent intent = new Intent();

            if (_containerType == CustomFieldContainerType.EXPENSE_RECORD)
            {
                _record.Status = StatusType.DELETED;
                var record = await Helpers.UpdateExpenseRecordAsync(SupportFragmentManager, this, _record);
                if (record == null)
                {
                    SetResult(Result.Canceled);
                    Finish();
                    return;
                }
            }
            else
            {
                // The receipt's Identifier is added to the intent before it is overwritten below,
                // so the caller gets the value the activity held.
                intent.PutExtra("param_receipt_id", _receipt.Identifier);
                intent.PutExtra("param_receipt_changed", false);

                _receipt.Status = StatusType.DELETED;
                _receipt.IsChanged = true;
                // The local copy is looked up by Id, and its Identifier is copied over so the
                // update targets that stored row.
                var r = CoreFacade.Instance.GetReceipt(_receipt.Id);
                if (r != null)
                {
                    _receipt.Identifier = r.Identifier;
                    CoreFacade.Instance.UpdateReceipt(_receipt, true, false);
                }
                else
                {
                    // A receipt unknown to local storage is updated only through
                    // UpdateRemoteReceipt.
                    await CoreFacade.Instance.UpdateRemoteReceipt(_receipt, false);
                }
            }

            intent.PutExtra("param_receipt_deleted", true);
            SetResult(Result.Ok, intent);
            Finish();
        }

        /// <summary>
        /// Rebuilds the sliding panel's content with one control per custom field definition from
        /// CoreFacade.
        /// </summary>
        void InitUI()
        {
            // When initiating from OCR and then back operation we need to clean the surface first.
            _slidingTopViewContentView.RemoveAllViews();
            // The definitions are kept in _customFieldList.
            _customFieldList = CoreFacade.Instance.GetCustomFieldDefinitions();
            foreach (CustomFieldDefinition def in _customFieldList)
            {
                CreateControl(def);
            }
        }

        /// <summary>
        /// Marks the form as changed and makes a save control visible. If the save menu item is
        /// already visible or does not exist yet, the options menu is invalidated instead.
        /// </summary>
        void SetDirty()
        {
            _isDirty = true;
            if (_menuSave != null && !_menuSave.IsVisible)
                _menuSave.SetVisible(true);
            else
                InvalidateOptionsMenu();

            // The black save button shows only when the panel is expanded, and the white one only
            // when it is anchored. In any other panel state neither button is changed.
            if(_slidingPanel != null && _slidingPanel.GetPanelState() == SlidingUpPanelLayout.PanelState.Expanded)
            {
                _saveButtonBlack.Visibility = Android.Views.ViewStates.Visible;
            }
            if (_slidingPanel != null && _slidingPanel.GetPanelState() == SlidingUpPanelLayout.PanelState.Anchored)
            {
                _saveButtonWhite.Visibility = Android.Views.ViewStates.Visible;
            }
        }

        /// <summary>
        /// Marks the form dirty before the value is written through CoreFacade.
        /// </summary>
        void SetValue(CustomFieldDefinition def, string value)
        {
            SetDirty();
            CoreFacade.Instance.SetValue(def, value);
        }

        /// <summary>
        /// Same as SetValue, but for a list value given as a CustomFieldValueTag.
        /// </summary>
        void SetListValue(CustomFieldDefinition def, CustomFieldValueTag tag)
        {
            SetDirty();
            CoreFacade.Instance.SetListValue(def, tag);
        }
    }
}
