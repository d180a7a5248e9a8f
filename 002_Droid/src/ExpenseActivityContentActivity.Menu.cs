/*
 * Runs the options menu and the save, preview, send and delete flows of an expense report edit
 * screen, handles results from the screens it opens, and builds and fills the form. The report
 * being edited lives in CoreFacade.Instance.ExpenseReportTransaction. CheckAndUpdateExpenseReport
 * checks the form and copies the name, comment and recipients into that report before a save,
 * preview or send goes ahead. The fields _isDirty, _readonly and _disableDispatch are shared by
 * all these flows. SetDirty and InvalidateOptionsMenu make OnCreateOptionsMenu rebuild the menu,
 * and EnableDisableViews refreshes which views are enabled.
 */
using Android.App;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Support.Design.Widget;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Service = com.torrolix.mobile.core.BL.Service;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace com.torrolix.mobile.droid
{
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity, View.IOnClickListener, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        /// <summary>
        /// Opens a web preview of the report. If there are unsaved changes, it first asks the user
        /// to save. Every path through this method sets _disableDispatch back to false, either
        /// right away or inside a callback. OnClick ignores taps while that flag is true, so a path
        /// that skipped the reset would leave the form unresponsive.
        /// </summary>
        protected void PreviewMessageHistory()
        {
            // The preview needs the network, so it stops here when there is no connection.
            if (!Helpers.HasNetworkConnection(this))
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("NETWORK_ERROR"), ToastLength.Long).Show();
                _disableDispatch = false;
                return;
            }

            // Preview is refused while CoreFacade reports an upload in progress.
            if (CoreFacade.Instance.IsUploading())
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("UPLOADING_IN_PROGRESS"), ToastLength.Long).Show();
                _disableDispatch = false;
                return;
            }

            // Because && binds tighter than ||, this reads as (transaction open and dirty) or
            // _isDirty. A local _isDirty alone is enough to ask for a save, even when no
            // transaction is open.
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction && CoreFacade.Instance.ExpenseReportTransaction.IsDirty() || _isDirty)
            {
                DialogHelper helper = new DialogHelper(SupportFragmentManager, this);
                helper.AskForConfirmation(
                    StringResourceAccessor.GetString("SAVE"),
                    StringResourceAccessor.GetString("PREVIEW_NEED_SAVED_EXPENSEREPORT_MSG"),
                    StringResourceAccessor.GetString("YES"),
                    StringResourceAccessor.GetString("NO"),
                    (result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // The form must pass validation before saving. The flags ask for the
                            // included-expense count to be checked with the preview wording, and
                            // skip the accounting check.
                            CheckAndUpdateExpenseReport(false, true, true, async (ok) =>
                            {
                                if (ok)
                                {
                                    _progressDialogSave.Show();

                                    // The preview renders the stored report, so the save must
                                    // succeed before the URL is built. If the save fails, the
                                    // progress dialog is closed and no preview opens.
                                    if (await SaveReport(false, false, true))
                                    {
                                        _progressDialogSave.Dismiss();
                                        // After a save, the menu is rebuilt and both expense lists
                                        // are reloaded, so the screen shows what was stored.
                                        InvalidateOptionsMenu();
                                        PopulateIncludedExpensesViewData();
                                        PopulateExcludedExpensesViewData();

                                        EnableDisableViews();

                                        Intent intent = new Intent(this, typeof(WebViewActivity));
                                        // The render URL comes from the report's message and gets
                                        // the auth token added. Caching is turned off so the web
                                        // view does not show an older render.
                                        string url = Utilities.UriWithAuthToken(CoreFacade.Instance.ExpenseReportTransaction.Report.Message.RenderUrl);

                                        intent.PutExtra("expense_preview_url", url);
                                        intent.PutExtra("param_webview_use_cache", false);

                                        // REQUEST_PREVIEW_REPORT is matched in OnActivityResult,
                                        // which also clears _disableDispatch when the preview
                                        // closes.
                                        StartActivityForResult(intent, Application.Constants.REQUEST_PREVIEW_REPORT);
                                    }
                                    else
                                    {
                                        _progressDialogSave.Dismiss();
                                    }

                                }

                                _disableDispatch = false;
                            });

                        }
                        else
                        {
                            _disableDispatch = false;
                        }
                    }
                );
            }
            else
            {
                // With nothing unsaved, the stored report is already current, so the preview opens
                // after validation and no save is done.
                CheckAndUpdateExpenseReport(false, true, true, (ok) =>
                {
                    if (ok)
                    {                        
                        Intent intent = new Intent(this, typeof(WebViewActivity));
                        string url = Utilities.UriWithAuthToken(CoreFacade.Instance.ExpenseReportTransaction.Report.Message.RenderUrl);

                        intent.PutExtra("expense_preview_url", url);
                        intent.PutExtra("param_webview_use_cache", false);

                        StartActivityForResult(intent, Application.Constants.REQUEST_PREVIEW_REPORT);
                    }

                    _disableDispatch = false;
                });
            }
        }

        /// <summary>
        /// This is async void so a menu handler can start it without awaiting it. The progress
        /// dialog stays up until SaveReport finishes, and the result of the save is not checked
        /// here.
        /// </summary>
        private async void DoSaveReport()
        {
            _progressDialogSave.Show();
            await SaveReport(true, true, false);
            _progressDialogSave.Dismiss();
        }
        
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The Home (up) button acts like Back. _isQuitting is set first so that SetDirty
            // ignores any dirty changes made while the screen is closing.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                _isQuitting = true;
                OnBackPressed();
                return true;
            }
            else if (item.ItemId == Resource.Id.expenseEditSaveMenuItem)
            {
                // The same menu item has two roles. In edit mode it saves. In read-only mode it
                // switches to edit mode and rebuilds the menu, so the item turns into a Save
                // button.
                if (!_readonly)
                {
                    DoSaveReport();
                }
                else
                {
                    _readonly = !_readonly;
                    InvalidateOptionsMenu();
                }

                EnableDisableViews();
                return true;
            }
            else if (item.ItemId == Resource.Id.expenseEditPreviewMenuItem)
            {
                // The Preview, New expense, Send and Delete branches fall through to return false,
                // while the Home and Save branches return true.
                PreviewReport();
            }
            else if (item.ItemId == Resource.Id.expenseEditNewExpenseMenuItem)
            {
                NewExpense();
            }
            else if (item.ItemId == Resource.Id.expenseEditSendMenuItem)
            {
                // Sending first checks recipients, included expenses and the report name without
                // the preview wording. SendReport runs only when those checks pass.
                CheckAndUpdateExpenseReport(false, true, false, (ok) =>
                {
                    if (ok)
                    {
                        SendReport();
                    }
                });
            }
            else if (item.ItemId == Resource.Id.expenseEditDeleteMenuItem)
            {
                DialogHelper helper = new DialogHelper(SupportFragmentManager, this);
                helper.AskForConfirmation(
                    StringResourceAccessor.GetString("WARNING"),
                    StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_REPORT"),
                    StringResourceAccessor.GetString("OK"),
                    StringResourceAccessor.GetString("CANCEL"),
                    async (result) =>
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // The report is deleted only after the user confirms. On success,
                            // local dirty state is dropped and the transaction is closed before
                            // the result is returned, so nothing is left open once the activity
                            // finishes.
                            if (await CoreFacade.Instance.ExpenseReportTransaction.DeleteExpenseReportAsync())
                            {
                                _isDirty = false;
                                CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                                Intent ret = new Intent();
                                // The caller is told through the param_expensereport_changed extra
                                // that the report changed.
                                ret.PutExtra("param_expensereport_changed", true);
                                SetResult(Result.Ok, ret);
                                this.Finish();
                            }
                            else
                            {
                                // If the delete fails, an information dialog with a single OK
                                // button shows the remote-update sync message. Its callback does
                                // nothing.
                                DialogHelper syncError = new DialogHelper(this.SupportFragmentManager, this);
                                syncError.AskForConfirmation(
                                    StringResourceAccessor.GetString("INFORMATION"),
                                    StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_UPDATED_REMOTE"),
                                    StringResourceAccessor.GetString("OK"),
                                    (res) =>
                                    {
                                        
                                    });
                            }

                        }
                    }
                );
            }
            return false;
        }

        /// <summary>
        /// Sends the report in stages: check the last update, check the connection, validate, ask
        /// for confirmation, then send. The method stops at the first stage that fails.
        /// </summary>
        protected async void SendReport()
        {

            // If CheckReportLastUpdate returns false, the method returns without any further
            // message from this code.
            if (!await CheckReportLastUpdate())
            {
                return;
            }

            if (!Helpers.HasNetworkConnection(this))
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("NETWORK_ERROR"), ToastLength.Long).Show();
                _disableDispatch = false;
                return;
            }

            _progressDialogValidate.Show();

            // The validation dialog stays visible for as long as CoreFacade.ValidateReport is
            // being awaited.
            IList<ValidateResponse> report = await CoreFacade.Instance.ValidateReport();

            _progressDialogValidate.Dismiss();

            // Blockers or errors stop the send. validateReport and HasErrorMessage are set only
            // while PopulateViewData runs, so that this one pass can read the validation results.
            // They are cleared right after, so later repopulation does not show them.
            if (ValidateResponse.HasBlocker(report) || ValidateResponse.HasErrors(report))
            {
                validateReport = report;
                HasErrorMessage = true;    
                PopulateViewData();
                HasErrorMessage = false;
                validateReport = null;
                new Helpers.Alert(ValidateResponse.FormatText(report), StringResourceAccessor.GetString("VALIDATION_FAILED"), this);
                _disableDispatch = false;
                return;
            }

            DialogHelper helper = new DialogHelper(SupportFragmentManager, this);
            helper.AskForConfirmation(
                StringResourceAccessor.GetString("ACTION_SEND_REPORT"),
                StringResourceAccessor.GetString("SEND_REPORT_MSG"),
                StringResourceAccessor.GetString("OK"),
                StringResourceAccessor.GetString("CANCEL"),
                async (result) =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK)
                    {
                        if (CoreFacade.Instance.ExpenseReportTransaction.Report != null)
                        {

                            // An empty list of responses from SendExpenseReport means the send
                            // worked. Any entries are problems, and they are shown in the
                            // validation-failed alert.
                            List<ValidateResponse> responses = await CoreFacade.Instance.SendExpenseReport(CoreFacade.Instance.ExpenseReportTransaction.Report.Id);

                            if (responses.Count == 0)
                            {
                                // After a successful send, the transaction is closed and both the
                                // changed and sent extras are returned before the activity
                                // finishes.
                                CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                                Intent ret = new Intent();
                                ret.PutExtra("param_expensereport_changed", true);
                                ret.PutExtra("param_expensereport_sent", true);
                                SetResult(Result.Ok, ret);
                                this.Finish();
                            }
                            else
                            {
                                new Helpers.Alert(ValidateResponse.FormatText(responses), StringResourceAccessor.GetString("VALIDATION_FAILED"), this);
                                _disableDispatch = false;
                            }
                        }
                    }
                    else
                    {
                        _disableDispatch = false;
                    }

                }
            );
        }

        /// <summary>
        /// Checks the form and copies its values into the transaction's report, then reports the
        /// outcome through action. Each return path calls action exactly once: false on the first
        /// failed check, otherwise the value from CheckAccountingAmount or true. The checks run in
        /// this order: recipients (only when _showEmail is set), included-expense count, then
        /// report name.
        /// </summary>
        protected void CheckAndUpdateExpenseReport(bool checkAccountAmount, bool checkNumberOfIncludedExpenses, bool checkForPreview, System.Action<bool>action)
        {
            if (_showEmail)
            {
                // When the email section is shown, at least one recipient is required.
                if (_recipients.Count == 0)
                {
                    new Helpers.Alert(StringResourceAccessor.GetString("RECIPIENT_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                    action(false);
                    return;
                }

                bool mailFound = false;
                foreach (Recipient r in _recipients)
                {
                    // An empty address fails the whole check, even if other recipients are valid.
                    if (string.IsNullOrEmpty(r.EMail))
                    {
                        new Helpers.Alert(StringResourceAccessor.GetString("INVALID_EMAIL"), StringResourceAccessor.GetString("ERROR"), this);
                        action(false);
                        return;
                    }

                    if (r.EMail.Length > 0)
                    {
                        try
                        {
                            // The address is parsed with System.Net.Mail.MailAddress only to test
                            // it, and the object is thrown away. Any exception from parsing counts
                            // as an invalid address.
                            new MailAddress(r.EMail);
                        }
                        catch
                        {
                            new Helpers.Alert(StringResourceAccessor.GetString("INVALID_EMAIL"), StringResourceAccessor.GetString("ERROR"), this);
                            action(false);
                            return;
                        }
                        mailFound = true;
                    }
                }

                if (!mailFound)
                {
                    new Helpers.Alert(StringResourceAccessor.GetString("RECIPIENT_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                    action(false);
                    return;
                }
            }

            // checkForPreview only selects which of the two no-expenses messages is shown.
            if (checkNumberOfIncludedExpenses && CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.Size() == 0)
            {
                new Helpers.Alert(checkForPreview? StringResourceAccessor.GetString("NO_EXPENSES_SELECTED_EXT2"): StringResourceAccessor.GetString("NO_EXPENSES_SELECTED_EXT"),
                    StringResourceAccessor.GetString("ERROR"), this);
                action(false);
                return;
            }

            // The comment and recipients are written into the report before the name is checked.
            // If the name check fails, these values are already stored in the report.
            CoreFacade.Instance.ExpenseReportTransaction.Report.Comment = _etComment.EditText.Text;

            if (_recipients.Count > 0)
            {
                CoreFacade.Instance.ExpenseReportTransaction.Report.Recipients = string.Join(";", _recipients.Select(r => r.EMail).ToArray());
            }

            // The name is written first and then tested, so an empty name is stored in the report
            // even when this check fails.
            CoreFacade.Instance.ExpenseReportTransaction.Report.Name = _etName.EditText.Text;
            if (string.IsNullOrEmpty(CoreFacade.Instance.ExpenseReportTransaction.Report.Name))
            {
                new Helpers.Alert(StringResourceAccessor.GetString("REPORT_NAME_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                action(false);
                return;
            }
            
            // Only when checkAccountAmount is set does the result come from CheckAccountingAmount.
            // Otherwise validation passes at this point.
            if (checkAccountAmount)
            {
                CheckAccountingAmount((ok)=> 
                {
                    action(ok);
                });
            }
            else
            {
                action(true);
            }
        }

        /// <summary>
        /// Runs the same checks and writes the same values as CheckAndUpdateExpenseReport, in the
        /// same order, but returns a Task. It has no accounting-amount step, so checkAccountAmount
        /// is never read. Each path sets the TaskCompletionSource before awaiting it, so the
        /// returned task is already complete when the method returns.
        /// </summary>
        protected async Task<bool> CheckAndUpdateExpenseReportAsync(bool checkAccountAmount, bool checkNumberOfIncludedExpenses, bool checkForPreview)
        {            
            var promise = new TaskCompletionSource<bool>();

            if (_showEmail)
            {
                if (_recipients.Count == 0)
                {
                    new Helpers.Alert(StringResourceAccessor.GetString("RECIPIENT_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                    promise.SetResult(false);
                    return await promise.Task;
                }

                bool mailFound = false;
                // As in the callback version, an empty address or one that MailAddress cannot
                // parse ends the check with false.
                foreach (Recipient r in _recipients)
                {
                    if (string.IsNullOrEmpty(r.EMail))
                    {
                        new Helpers.Alert(StringResourceAccessor.GetString("INVALID_EMAIL"), StringResourceAccessor.GetString("ERROR"), this);                        
                        promise.SetResult(false);
                        return await promise.Task;
                    }

                    if (r.EMail.Length > 0)
                    {
                        try
                        {
                            new MailAddress(r.EMail);
                        }
                        catch
                        {
                            new Helpers.Alert(StringResourceAccessor.GetString("INVALID_EMAIL"), StringResourceAccessor.GetString("ERROR"), this);                            
                            promise.SetResult(false);
                            return await promise.Task;
                        }
                        mailFound = true;
                    }
                }

                if (!mailFound)
                {
                    new Helpers.Alert(StringResourceAccessor.GetString("RECIPIENT_MISSING"), StringResourceAccessor.GetString("ERROR"), this);
                    promise.SetResult(false);
                    return await promise.Task;
                }
            }

            if (checkNumberOfIncludedExpenses && CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.Size() == 0)
            {
                new Helpers.Alert(checkForPreview ? StringResourceAccessor.GetString("NO_EXPENSES_SELECTED_EXT2") : StringResourceAccessor.GetString("NO_EXPENSES_SELECTED_EXT"),
                    StringResourceAccessor.GetString("ERROR"), this);                
                promise.SetResult(false);
                return await promise.Task;
            }

            // The comment and recipients are stored before the name is checked. A failure on the
            // name leaves these values written to the report.
            CoreFacade.Instance.ExpenseReportTransaction.Report.Comment = _etComment.EditText.Text;

            if (_recipients.Count > 0)
            {
                CoreFacade.Instance.ExpenseReportTransaction.Report.Recipients = string.Join(";", _recipients.Select(r => r.EMail).ToArray());
            }

            CoreFacade.Instance.ExpenseReportTransaction.Report.Name = _etName.EditText.Text;
            if (string.IsNullOrEmpty(CoreFacade.Instance.ExpenseReportTransaction.Report.Name))
            {
                new Helpers.Alert(StringResourceAccessor.GetString("REPORT_NAME_MISSING"), StringResourceAccessor.GetString("ERROR"), this);                
                promise.SetResult(false);
                return await promise.Task;
            }
            // Reaching this point means every check passed and the form values are in the report.
            promise.SetResult(true);
            return await promise.Task;
        }

        /// <summary>
        /// Calls action(true) at once, so when callers ask for the accounting check it always
        /// passes.
        /// </summary>
        private void CheckAccountingAmount(System.Action<bool> action)
        {
            action(true);
        }

        /// <summary>
        /// Views store a Tag whose Dispatch delegate handles their click. Clicks are dropped when
        /// the view has no such Tag or delegate, and while _disableDispatch is true.
        /// </summary>
        public void OnClick(View v)
        {
            Tag tag = v.Tag as Tag;
            if (tag != null && tag.Dispatch != null && !_disableDispatch)
            {
                tag.Dispatch(v);
            }
        }

        /// <summary>
        /// Handles results from every screen this activity opens. The application-wide
        /// ExpenseReport and Receipt are cleared first for every result. Views are re-enabled at
        /// the end, except when the insufficient-memory result makes the method return early.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            Application.TheApplication.ExpenseReport = null;
            Application.TheApplication.Receipt = null;

            // A child screen can return SAVE_VIEW_ID as its result code to signal that memory ran
            // low. The method then shows an alert and returns before any other handling, including
            // the _disableDispatch reset and EnableDisableViews.
            if ((int)resultCode == SAVE_VIEW_ID)
            {
                new Helpers.Alert(StringResourceAccessor.GetString("ADD_EXPENSE_INSUFFICIENT_MEMORY_MSG"), StringResourceAccessor.GetString("ADD_EXPENSE_INSUFFICIENT_MEMORY_TITLE"), this);
                return;
            }

            // Closing the preview for any reason allows view clicks again.
            if (requestCode == Application.Constants.REQUEST_PREVIEW_REPORT)
            {
                _disableDispatch = false;
            }

            if (resultCode == Result.Ok && data != null)
            {

                // The picked contact marks the form dirty before the address is resolved. The
                // address is stored on _currentTag's recipient only if a tag is set. Exceptions
                // while resolving it are swallowed.
                if (requestCode == Application.Constants.REQUEST_PICK_EMAIL)
                {
                    try
                    {
                        if (resultCode == Result.Ok)
                        {
                            SetDirty(true);

                            var email = Helpers.ResolveEmail(data.Data, this);
                            if (_currentTag != null)
                            {
                                SetRecipientEmail(_currentTag, email);
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                else if (requestCode == Application.Constants.REQUEST_SHOW_RECEIPT)
                {
                    bool changed = data.GetBooleanExtra("param_expenserecord_changed", false);
                    bool receiptDeleted = data.GetBooleanExtra("param_receipt_deleted", false);
                    bool receiptNew = data.GetBooleanExtra("param_receipt_new", false);                    
                    string receiptId = data.GetStringExtra("param_receipt_id");                    

                    // A change to the receipt, a new or deleted receipt, or an earlier revert all
                    // lead to refreshing both expense lists and marking the report dirty.
                    // _expenseWasReverted is consumed here so it triggers only one refresh.
                    if (changed || receiptDeleted || receiptNew || _expenseWasReverted)
                    {
                        _expenseWasReverted = false;
                        _hasChanged = true;
                        SetDirty(true);
                        PopulateIncludedExpensesViewData();
                        PopulateExcludedExpensesViewData();
                        EnableDisableViews();
                       
                    }
                }
                else if (requestCode == Application.Constants.REQUEST_SHOW_MILEAGE)
                {
                    bool changed = data.GetBooleanExtra("param_expenserecord_changed", false);
                    // Mileage, subsistence allowance and fuel benefit results are handled the same
                    // way: on a change or a revert, the report is marked dirty, the menu is
                    // rebuilt and both lists are reloaded. Subsistence allowance reads its own
                    // changed extra.
                    if (changed || _expenseWasReverted)
                    {
                        _expenseWasReverted = false;
                        _hasChanged = true;
                        SetDirty(true);
                        this.InvalidateOptionsMenu();
     
                        PopulateIncludedExpensesViewData();
                        PopulateExcludedExpensesViewData();
                        EnableDisableViews();

                    }
                }
                else if (requestCode == Application.Constants.REQUEST_SHOW_SUBSISTENCE_ALLOWANCE)
                {
                    bool changed = data.GetBooleanExtra("param_subsistence_allowance_changed", false);
                    if (changed || _expenseWasReverted)
                    {
                        _expenseWasReverted = false;
                        _hasChanged = true;
                        SetDirty(true);
                        this.InvalidateOptionsMenu();
                        PopulateIncludedExpensesViewData();
                        PopulateExcludedExpensesViewData();
                        EnableDisableViews();
                    }
                }
                else if (requestCode == Application.Constants.REQUEST_SHOW_FUEL_BENEFITS)
                {
                    bool changed = data.GetBooleanExtra("param_expenserecord_changed", false);
                    if (changed || _expenseWasReverted)
                    {
                        _expenseWasReverted = false;
                        _hasChanged = true;
                        SetDirty(true);
                        this.InvalidateOptionsMenu();
                        PopulateIncludedExpensesViewData();
                        PopulateExcludedExpensesViewData();
                        EnableDisableViews();
                    }
                }
            }
            else
            {
                // A cancelled result, or one without data, still reloads the lists after a revert,
                // but does not mark the report dirty.
                if (_expenseWasReverted)
                {
                    _expenseWasReverted = false;
                    PopulateIncludedExpensesViewData();
                    PopulateExcludedExpensesViewData();                    
                }
            }

            EnableDisableViews();
            base.OnActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Returns the organization's unused expense records with the newest DateCreated first.
        /// </summary>
        protected List<ExpenseRecord> GetUnusedExpensesByOrganization(string organizationId)
        {
            return CoreFacade.Instance.GetUnusedExpenseRecordsByOrganization(organizationId).OrderByDescending(e => e.DateCreated).ToList();
        }
        
        /// <summary>
        /// Both spinner selections are reset to -1 every time. Project and cost-center settings are
        /// then copied from the expense-management service in pk. If more than one such service
        /// exists, the last one wins. Without an organization id, or without pk or its Services,
        /// the earlier _uses flags and lists are kept.
        /// </summary>
        protected void CheckAndUpdateCostCenterAndProjects()
        {
            _spinnerSelectionProject = -1;
            _spinnerSelectionCostCenter = -1;

            if (_organizationId != null && _organizationId.Length > 0 && pk != null && pk.Services != null)
            {
                foreach (Service s in pk.Services)
                {
                    if (s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE)
                    {
                        _usesProjects = s.UsesProjects;
                        _usesCostCenters = s.UsesCostCenters;
                        _projects = s.Projects;
                        _costCenters = s.CostCenters;
                    }
                }
            }
        }

        /// <summary>
        /// The menu is inflated only while a transaction with a report is open. Otherwise the base
        /// menu is returned without these items.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {            
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction && CoreFacade.Instance.ExpenseReportTransaction.Report != null)
            {
                bool isFtg = CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg;
                _menu = menu;

                MenuInflater.Inflate(Resource.Menu.menu_expenseedit, menu);

                IMenuItem optionsMenuItem = menu.FindItem(Resource.Id.expenseEditSaveMenuItem);

                // In read-only mode the save item becomes an Edit button. In edit mode it shows
                // Save, but only while there are unsaved changes.
                if (_readonly)
                {
                    optionsMenuItem.SetIcon(Resource.Drawable.ic_edit);
                    optionsMenuItem.SetTitle(StringResourceAccessor.GetString("EDIT"));
                }
                else
                {
                    optionsMenuItem.SetIcon(Resource.Drawable.ic_action_save);
                    optionsMenuItem.SetTitle(StringResourceAccessor.GetString("SAVE"));

                    if (!_isDirty)
                    {
                        optionsMenuItem.SetVisible(false);
                    }
                }

                optionsMenuItem = menu.FindItem(Resource.Id.expenseEditNewExpenseMenuItem);
                optionsMenuItem.SetTitle(StringResourceAccessor.GetString("ACTION_NEW_EXPENSE"));
                // New expense is available only for reports that are not Ftg and not ACCEPTED, and
                // only in edit mode.
                if (!isFtg && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.ACCEPTED)
                {
                    optionsMenuItem.SetVisible(!_readonly);
                }
                else
                {
                    optionsMenuItem.SetVisible(false);
                }

                optionsMenuItem = menu.FindItem(Resource.Id.expenseEditPreviewMenuItem);
                optionsMenuItem.SetTitle(StringResourceAccessor.GetString("PREVIEW"));
                optionsMenuItem.SetShowAsAction(ShowAsAction.Never);

                optionsMenuItem = menu.FindItem(Resource.Id.expenseEditSendMenuItem);
                // The Send item is always hidden here. Sending is started from the form's own
                // buttons instead.
                optionsMenuItem.SetVisible(false);

                optionsMenuItem = _menu.FindItem(Resource.Id.expenseEditDeleteMenuItem);
                optionsMenuItem.SetTitle(StringResourceAccessor.GetString("DELETE"));

                if (!isFtg)
                {
                    // Delete is shown only for reports that are not Ftg, only in edit mode with
                    // the transaction open, and only if the status is none of SEND, READY_TO_SEND
                    // and SENT.
                    if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction && !_readonly && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.SEND && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.READY_TO_SEND && CoreFacade.Instance.ExpenseReportTransaction.Report.Status != StatusType.SENT)
                    {
                        optionsMenuItem.SetVisible(true);
                    }
                    else
                    {
                        optionsMenuItem.SetVisible(false);
                    }
                }
                else
                {
                    optionsMenuItem.SetVisible(false);
                }
            }

            return base.OnCreateOptionsMenu(menu);
        }

        /// <summary>
        /// Clears the views, the root layout and the custom views before rebuilding, so BuildUI can
        /// run again without duplicating entries.
        /// </summary>
        protected void BuildUI()
        {
            _views.Clear();
            _root.RemoveAllViews();
            _customViews.Clear();

            SetupActivityInformationHeaderUI();
            SetupNameUI();
            SetupCommentUI();

            // These two fields are reset before their setup calls, so they hold a reference only
            // if the setup in this pass assigns one.
            _tilCostCenter = null;
            _tilProject = null;

            SetupCostCenterUI();
            SetupProjectUI();


            SetupCustomFieldViews();          


            SetupSaveUI();
            SetupSaveAndSendUI();            
            SetupPreviewUI();


            // The recipients table is built only when email is shown, which matches the recipient
            // checks in CheckAndUpdateExpenseReport.
            if (_showEmail)
            {
                SetupRecipientsTableUI();
            }
            
            SetupIncludedExpensesHeaderUI();
            SetupIncludedExpensesTableUI();
            SetupExcludedExpensesHeaderUI();
            SetupExcludedExpensesTableUI();
        }

        /// <summary>
        /// Builds one control per custom field definition from CoreFacade. Both callbacks store the
        /// edited value through CoreFacade and mark the report dirty, so any edit to a custom field
        /// shows the Save item.
        /// </summary>
        protected void SetupCustomFieldViews()
        {          
            _definitions = CoreFacade.Instance.GetCustomFieldDefinitions();

            foreach (CustomFieldDefinition def in _definitions)
            {
                CustomFieldHelper.CreateControl(def, this, _customViews, _root, pk, this,
                    (defValue, value) =>
                    {
                        CoreFacade.Instance.SetValue(defValue, value);
                        SetDirty(true);
                        return 1;
                    },
                    (defListValue, cfvt) =>
                    {
                        CoreFacade.Instance.SetListValue(defListValue, cfvt);
                        SetDirty(true);
                        return 1;
                    }, null);
            }
        }

        /// <summary>
        /// Fills each form section from the current report. EnableDisableViews runs last, so the
        /// enabled state matches the data just loaded.
        /// </summary>
        protected void PopulateViewData()
        {            
            PopulateNameViewData();
            PopulateCommentViewData();
            PopulateCostCenterData();
            PopulateProjectData();

            if (_showEmail)
            {
                PopulateRecipientsTableData();
            }

            PopulateIncludedExpensesViewData();
            PopulateExcludedExpensesViewData();            
            EnableDisableViews();
            
        }
        

        /// <summary>
        /// Does nothing when the value does not change or the screen is closing. The menu rebuild
        /// is posted to the UI thread, so this can be called from a callback on another thread.
        /// Views are re-enabled only after the activity has started, because before that there may
        /// be nothing to update.
        /// </summary>
        protected void SetDirty(bool dirty)
        {
            if (_isDirty != dirty && !_isQuitting)
            {
                _isDirty = dirty;

                Helpers.SafeRunOnUiThread(this, () =>
                {
                    InvalidateOptionsMenu();
                });

                if (!_activityStarted)
                {
                    return;
                }

                Helpers.SafeRunOnUiThread(this, () =>
                {
                    EnableDisableViews();
                });
            }
        }
    }
}
