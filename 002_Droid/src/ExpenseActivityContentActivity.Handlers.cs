/*
 * Builds the recipient, included-expense and excluded-expense sections of an expense-report
 * screen, and handles taps on its buttons and expense rows. The Setup methods create TableLayouts
 * and header rows and hand them to AddView with an id. The Populate methods later fill them from
 * fields and from the report transaction held by CoreFacade.Instance. Save, send and preview
 * handlers set _disableDispatch while their work runs. The Show methods open child activities for
 * an expense, passing the report through Application.TheApplication. Confirmation dialogs are
 * turned into awaitable results through TaskCompletionSource, so handlers can await the user's
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Support.Design.Widget;
using Android;
using Android.OS;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Graphics;
using com.torrolix.mobile.core;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using Android.Support.V4.App;
using Newtonsoft.Json;
using DialogFragment = Android.Support.V4.App.DialogFragment;
using Fragment = Android.Support.V4.App.Fragment;







namespace com.torrolix.mobile.droid
{

    public partial class ExpenseActivityContentActivity
        : BaseAppcompatActivity,
        View.IOnClickListener,
        IJintScriptCallback,
        AdapterView.IOnItemClickListener,
        View.IOnTouchListener
    {

        #region Setup UI
        
        /// <summary>
        /// Creates the recipient table, whose first row holds the header (label plus add button).
        /// PopulateRecipientsTableData keeps child 0 and rebuilds everything after it, so this
        /// header row must stay the first child.
        /// </summary>
        protected void SetupRecipientsTableUI()
        {
            _recipientsTableLayout = new TableLayout(this);
            _recipientsTableLayout.ShowDividers = ShowDividers.Middle;
            // With ShowDividers.Middle the border drawable is drawn only between rows, not above
            // the first or below the last.
            _recipientsTableLayout.SetDividerDrawable(Resources.GetDrawable(Resource.Drawable.border));
            _recipientsTableLayout.StretchAllColumns = true;
            // In Android layout params, -1 is MATCH_PARENT and -2 is WRAP_CONTENT: full width,
            // height fitted to the rows.
            _recipientsTableLayout.LayoutParameters = new LinearLayout.LayoutParams(-1, -2);

            //props
            View viewRP = LayoutInflater.Inflate(Resource.Layout.expense_activity_RP, null);

            TextView tvLabel = viewRP.FindViewById<TextView>(Resource.Id.expense_activity_RP_header_label);
            tvLabel.SetText(StringResourceAccessor.GetString("RECIPIENT").ToUpper(), TextView.BufferType.Normal);

            _addRecipientsbutton = viewRP.FindViewById<FloatingActionButton>(Resource.Id.expense_activity_RP_header_button);
            // Branding is applied to the add button only when pk is set; otherwise the button
            // keeps its layout styling.
            if (pk != null)
            {

                Helpers.SetupBranding(_addRecipientsbutton, pk);
            }
            // Elevation and TranslationZ exist only from API level 21, so older devices skip the
            // raised shadow.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 21)
            {
                _addRecipientsbutton.Elevation = 10;
                _addRecipientsbutton.TranslationZ = 12;
            }
            // Clicks on the add button reach HandleAddRecipient through the activity's dispatcher,
            // keyed by the dispatch id resource.
            SetDispatcher(_addRecipientsbutton, Resource.Id.dispatchonclick_addrecipient, HandleAddRecipient, false);
            viewRP.LayoutParameters = _lpTableRowFullWidth;

            TableRow table_row_props = new TableRow(this);
            table_row_props.LayoutParameters = _lpTableLayoutFullWidth;
            table_row_props.AddView(viewRP);
            _recipientsTableLayout.AddView(table_row_props);
            //props - END



            AddView(_recipientsTableLayout, RECIPIENTS_VIEW_ID);
        }

        /// <summary>
        /// Header row for the included expenses, with an action button that removes all expenses
        /// from the report.
        /// </summary>
        protected void SetupIncludedExpensesHeaderUI()
        {
            View view = LayoutInflater.Inflate(Resource.Layout.expense_activity_header_row, _root, false);
            ((TextView)view.FindViewById(Resource.Id.tv_label)).SetText(StringResourceAccessor.GetString("INCLUDED_EXPENSES").ToUpper(), TextView.BufferType.Normal);

            _btnExcludeAll = (Button)view.FindViewById(Resource.Id.btnAction);
            _btnExcludeAll.SetText(StringResourceAccessor.GetString("REMOVE_ALL_EXPENSES"),
                    TextView.BufferType.Normal);
            _btnExcludeAll.SetBackgroundColor(Color.Transparent);

            // For a paid report the button text is drawn gray; for any other status the button is
            // explicitly enabled.
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.Status == StatusType.PAID)
                _btnExcludeAll.SetTextColor(Color.Gray);
            else
                _btnExcludeAll.Enabled = true;


            // Invisible rather than Gone, so the header keeps its layout space while the button is
            // hidden. It is hidden when no expenses are included or the report has IsFtg set.
            if (CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.List.Count() == 0 || CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                _btnExcludeAll.Visibility = ViewStates.Invisible;
            else
                _btnExcludeAll.Visibility = ViewStates.Visible;

            // The header layout resource id is passed as the view id, the same one the table setup
            // methods pass.
            AddView(view, Resource.Layout.expense_activity_header_row);
        }
        /// <summary>
        /// Header for expenses not yet in the report, with an add-all button. It is never built for
        /// an IsFtg report.
        /// </summary>
        protected void SetupExcludedExpensesHeaderUI()
        {

            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                return;


            // In read-only mode no header is created. A header built by an earlier editable pass
            // is detached from _root instead, so a rebuild after switching to read-only leaves no
            // stale header.
            if (!_readonly)
            {
                _excludedExpensesHeaderView = LayoutInflater.Inflate(Resource.Layout.expense_activity_header_row, _root, false);
                ((TextView)_excludedExpensesHeaderView.FindViewById(Resource.Id.tv_label)).SetText(StringResourceAccessor.GetString("OTHER_EXPENSES").ToUpper(), TextView.BufferType.Normal);

                _btnIncludeAll = (Button)_excludedExpensesHeaderView.FindViewById(Resource.Id.btnAction);
                _btnIncludeAll.SetText(StringResourceAccessor.GetString("ADD_ALL_EXPENSES"), TextView.BufferType.Normal);
                _btnIncludeAll.SetBackgroundColor(Color.Transparent);

                if (CoreFacade.Instance.ExpenseReportTransaction.Report.Status == StatusType.PAID)
                    _btnIncludeAll.SetTextColor(Color.Gray);
                else
                    _btnIncludeAll.Enabled = true;


                // The add-all button shows only while there are excluded expenses to add.
                if (CoreFacade.Instance.ExpenseReportTransaction.ExcludedExpenses.List.Count() == 0 || CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    _btnIncludeAll.Visibility = ViewStates.Invisible;
                else
                    _btnIncludeAll.Visibility = ViewStates.Visible;

                AddView(_excludedExpensesHeaderView, Resource.Layout.expense_activity_header_row);
            }
            else
            {
                _root.RemoveView(_excludedExpensesHeaderView);
            }
        }

        /// <summary>
        /// StretchAllColumns spreads spare width across the columns, while a shrinkable column 0
        /// lets long text there wrap instead of pushing the other columns off screen.
        /// </summary>
        protected void SetupIncludedExpensesTableUI()
        {
            _includedExpensesTableLayout = new TableLayout(this);
            _includedExpensesTableLayout.ShowDividers = ShowDividers.Middle;
            _includedExpensesTableLayout.StretchAllColumns = true;
            _includedExpensesTableLayout.SetColumnShrinkable(0, true); //shrink first column
            _includedExpensesTableLayout.LayoutParameters = new LinearLayout.LayoutParams(-1, -2);

            AddView(_includedExpensesTableLayout, Resource.Layout.expense_activity_header_row);
        }
        /// <summary>
        /// The excluded table exists only while the report is editable. Switching to read-only
        /// clears its rows, detaches it and nulls the field.
        /// </summary>
        protected void SetupExcludedExpensesTableUI()
        {
            if (!_readonly)
            {

                _excludedExpensesTableLayout = new TableLayout(this);
                _excludedExpensesTableLayout.ShowDividers = ShowDividers.Middle;
                _excludedExpensesTableLayout.StretchAllColumns = true;
                _excludedExpensesTableLayout.SetColumnShrinkable(0, true); //shrink first
                _excludedExpensesTableLayout.LayoutParameters = new LinearLayout.LayoutParams(-1, -2);

                AddView(_excludedExpensesTableLayout, Resource.Layout.expense_activity_header_row);
            }
            else
            {
                if (_excludedExpensesTableLayout != null)
                {
                    _excludedExpensesTableLayout.RemoveAllViews();
                    _root.RemoveView(_excludedExpensesTableLayout);

                    // Clearing the field lets the null check above turn a repeated read-only call
                    // into a no-op.
                    _excludedExpensesTableLayout = null;
                }
            }
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Dispatch is blocked while validation runs. The callback sends only on success and
        /// re-enables dispatch on failure; after a success, dispatch stays blocked here.
        /// </summary>
        private void HandleSendReport(View view)
        {
            _disableDispatch = true;

            CheckAndUpdateExpenseReport(false, true, false, (success) => {
                if (success)
                    SendReport();
                else
                    _disableDispatch = false;
            });
            // Runs right after the check is started, so it sees _disableDispatch still true unless
            // the callback has already run.
            EnableDisableViews();
        }
        /// <summary>
        /// Validates, saves behind the save progress dialog, uploads behind the preview dialog,
        /// reloads the transaction and rebuilds the screen, then sends. Any failed step stops the
        /// chain; later steps are skipped.
        /// </summary>
        private async void HandleSaveAndSendReportAsync(View view)
        {
            _disableDispatch = true;

            if (await CheckAndUpdateExpenseReportAsync(false, true, false))
            {
                _progressDialogSave.Show();

                if (await SaveReport(false, false, false))
                {
                    _progressDialogSave.Dismiss();

                    _progressDialogPreview.Show();

                    // The redraw flag is cleared only for the upload and set again afterwards,
                    // whether the upload succeeded or not.
                    _doRedrawUIOnUpdate = false;
                    bool res =  await UploadReportsAndDependencies();
                    _doRedrawUIOnUpdate = true;
                    if (res)
                    {
                        _progressDialogPreview.Dismiss();
                        // Reloads the transaction for the same report with the same keep-in-memory
                        // flags. The menu, UI and view data are then rebuilt, so the screen
                        // reflects the uploaded state before SendReport runs.
                        await InitTransactionAsync(_reportId, _keepNewObjectsInMemory, _keepUpdatesInMemory);

                        InvalidateOptionsMenu();
                        // _activityStarted is held false while BuildUI and PopulateViewData run,
                        // and set back to true before sending.
                        _activityStarted = false;
                        BuildUI();
                        PopulateViewData();
                        _activityStarted = true;
                        SendReport();
                    }
                    else
                    {
                        _progressDialogPreview.Dismiss();
                        // On upload failure an error alert is shown and the report is not sent.
                        new Helpers.Alert("Unable to upload report dependencies", "Error", this);
                    }
                }
                else
                {
                    _progressDialogSave.Dismiss();
                }
            }
            // Every path reaches this line, including a failed validation, so dispatch is always
            // re-enabled once the chain ends.
            _disableDispatch = false;

        }

        /// <summary>
        /// Validates and saves the report. On success it returns Ok with changed set to true and
        /// sent set to false, then closes the screen. On a failed save it stays on screen with
        /// dispatch re-enabled.
        /// </summary>
        private async void HandleSaveReportAsync(View view)
        {
            _disableDispatch = true;

            if (await CheckAndUpdateExpenseReportAsync(false, true, false))
            {
                _progressDialogSave.Show();

                if (await SaveReport(false, true, false))
                {
                    _progressDialogSave.Dismiss();
                }
                else
                {
                    // The early return re-enables dispatch itself, because it skips the reset at
                    // the end of the method.
                    _progressDialogSave.Dismiss();
                    _disableDispatch = false;
                    return;
                }
                Intent result = new Intent();
                result.PutExtra("param_expensereport_changed", true);
                result.PutExtra("param_expensereport_sent", false);
                SetResult(Result.Ok, result);
                Finish();
            }
            _disableDispatch = false;
        }


        /// <summary>
        /// Runs the core upload on a thread-pool task and relays its boolean through the completion
        /// source. The caller's await then resumes in its own context.
        /// </summary>
        protected async Task<bool> UploadReportsAndDependencies()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Task.Run(async () =>
            {
                bool res = await CoreFacade.Instance.UploadReportsAndDependencies();
                tcs.SetResult(res);
            });
            return await tcs.Task;

        }

        /// <summary>
        /// Dispatch is disabled before the preview opens; this method does not re-enable it.
        /// </summary>
        private void HandlePreviewReport(View view)
        {

            _disableDispatch = true;
            PreviewReport();
        }


        /// <summary>
        /// As with the preview, dispatch is left disabled here.
        /// </summary>
        private void HandleMessageHistoryPreview(View view)
        {
            Utilities.WriteLine("Called HandleMessagePrevirewHistory");
            _disableDispatch = true;
            PreviewMessageHistory();
        }

        private void HandleAddRecipient(View view)
        {
            AddRecipient();
        }


        /// <summary>
        /// Opens the receipt screen for a new expense; see NewExpense.
        /// </summary>
        private void HandleNewExpense(View view)
        {
            NewExpense();
        }

        /// <summary>
        /// Row taps carry a Tag with the expense holder; only expenses with a Verification are
        /// handled. The record is fetched first. If it exists, the verification type picks the
        /// editor, and any type not listed falls back to the receipt editor.
        /// </summary>
        private async void HandleClickExpense(View view)
        {
            Tag tag = view.Tag as Tag;

            if (tag != null && tag.ExpenseHolder != null && tag.ExpenseHolder.Expense != null && tag.ExpenseHolder.Expense.Verification != null)
            {
                // If the record is gone, the report is fetched too. When that is also gone, the
                // transaction is closed and the screen finishes with Ok.
                if (await Helpers.GetExpenseRecordAsync(SupportFragmentManager, this, tag.ExpenseHolder.Expense.Id) != null)
                {
                    if (tag.ExpenseHolder.Expense.Verification is CarSpecificationVerification)
                        ShowCarSpecification(tag.ExpenseHolder.Expense);
                    else if (tag.ExpenseHolder.Expense.Verification is TravelExpenseVerification)
                    {
                        ExpenseCategory cat = tag.ExpenseHolder.Expense.GetExpenseCategory();
                        bool domestic = false;
                        // The category's Domestic flag wins when a category exists. Otherwise the
                        // number of specifications decides: 0 to 2 means domestic, 3 or more means
                        // international. Example: 3 specifications gives domestic = false. With no
                        // category and null specifications, domestic stays false.
                        if (cat != null)
                            domestic = cat.Domestic;
                        else if (tag.ExpenseHolder.Expense.TravelExpenseVerification.Specifications != null)
                            domestic = tag.ExpenseHolder.Expense.TravelExpenseVerification.Specifications.Count > 2 ? false : true; //course specification... cheating a little bit here, only 2 up to 3 allowed
                        ShowTravelExpense(tag.ExpenseHolder.Expense, domestic);
                    }
                    else if (tag.ExpenseHolder.Expense.Verification is FoodBenefitsSpecificationVerification)
                        ShowFoodBenefitSpecification(tag.ExpenseHolder.Expense);
                    else if (tag.ExpenseHolder.Expense.Verification is FuelBenefitsSpecificationVerification)
                        ShowFuelBenefitsSpecification(tag.ExpenseHolder.Expense);
                    else
                        ShowReceiptExpense(tag.ExpenseHolder.Expense);

                }
                else if (await Helpers.GetExpenseReportAsync(SupportFragmentManager, this, _reportId) == null)
                {
                    CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                    SetResult(Result.Ok);
                    Finish();
                }
            }
        }

        /// <summary>
        /// Opens the mileage editor under request code 26. Unlike the other Show methods, it
        /// neither checks nor sets _expenseActivityStarted.
        /// </summary>
        private async void ShowCarSpecification(ExpenseRecord record)
        {
            if (!await DeletedRecordIsReverted(record))
                return;

            Intent intent = new Intent(this, typeof(MileageActivity));
            intent.PutExtra("param_expense_record_id", record.Id);
            intent.PutExtra("param_organization_id", _organizationId);
            intent.PutExtra("param_disable_organization_change", true);
            intent.PutExtra("param_disable_expensereport_change", true);
            // The child reads the report from the shared application object. The cached receipt is
            // cleared first, so the child does not pick up a previous one.
            Application.TheApplication.Receipt = null;
            Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
            StartActivityForResult(intent, 26);
        }

        private async void ShowTravelExpense(ExpenseRecord record, bool domestic)
        {
            // The flag is set before the awaited deletion dialog, so a second tap during the
            // dialog or while the child starts is ignored.
            if (!_expenseActivityStarted)
            {
                _expenseActivityStarted = true;
                if (!await DeletedRecordIsReverted(record))
                    return;
                Intent intent;
                // Domestic expenses open the domestic allowance screen, others the international
                // one; both use request code 30.
                if (domestic)
                    intent = new Intent(this, typeof(SubsistenceAllowanceActivity));
                else
                    intent = new Intent(this, typeof(SubsistenceAllowanceInternationalActivity));

                intent.PutExtra("param_expense_record_id", record.Id);
                intent.PutExtra("param_organization_id", _organizationId);
                intent.PutExtra("param_disable_organization_change", true);
                intent.PutExtra("param_disable_expensereport_change", true);
                Application.TheApplication.Receipt = null;
                Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                StartActivityForResult(intent, 30);
            }
        }

        /// <summary>
        /// Opens the receipt editor with request code 2, the same code NewExpense uses.
        /// </summary>
        private async void ShowReceiptExpense(ExpenseRecord record)
        {
            if (!_expenseActivityStarted)
            {
                _expenseActivityStarted = true;
                if (!await DeletedRecordIsReverted(record))
                    return;

                Intent intent = new Intent(this, typeof(ReceiptActivity));
                intent.PutExtra("param_expense_record_id", record.Id);
                intent.PutExtra("param_organization_id", _organizationId);
                intent.PutExtra("param_disable_organization_change", true);
                intent.PutExtra("param_disable_expensereport_change", true);
                Application.TheApplication.Receipt = null;
                Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                StartActivityForResult(intent, 2);
            }
        }

        /// <summary>
        /// Opens a web view on the food-benefit URL, built from the record id and pk.Id and wrapped
        /// with the auth token. It is started without a request code, so no result comes back.
        /// </summary>
        private async void ShowFoodBenefitSpecification(ExpenseRecord @record)
        {

            if (!_expenseActivityStarted)
            {
                _expenseActivityStarted = true;
                if (!await DeletedRecordIsReverted(record))
                    return;

                Intent intent = new Intent(this, typeof(WebViewActivity));
                intent.PutExtra("expense_preview_url", Utilities.UriWithAuthToken(Constants.FOOD_BENEFIT_URL + "?id=" + record.Id + "&organizationId=" + pk.Id));
                intent.PutExtra("param_webview_use_cache", false);
                intent.PutExtra("param_webview_title", StringResourceAccessor.GetString("EDIT_FOOD_BENEFIT"));

                StartActivity(intent);
            }
        }


        /// <summary>
        /// Opens the fuel-benefits editor with request code 40. Unlike the other editors it also
        /// passes the report id, and it leaves the cached receipt in place.
        /// </summary>
        private async void ShowFuelBenefitsSpecification(ExpenseRecord @record)
        {

            if (!_expenseActivityStarted)
            {
                _expenseActivityStarted = true;
                if (!await DeletedRecordIsReverted(record))
                    return;

                Intent intent = new Intent(this, typeof(FuelBenefitsActivity));
                intent.PutExtra("param_expense_record_id", record.Id);
                intent.PutExtra("param_organization_id", _organizationId);
                intent.PutExtra("param_disable_organization_change", true);
                intent.PutExtra("param_disable_expensereport_change", true);
                intent.PutExtra("param_exense_report_id", _reportId);
                Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
                StartActivityForResult(intent, 40);
            }
        }


        /// <summary>
        /// Opens the receipt editor in new, editable mode, with the organization taken from the
        /// report. It is not guarded by _expenseActivityStarted.
        /// </summary>
        private void NewExpense()
        {
            Intent intent = new Intent(this, typeof(ReceiptActivity));
            intent.PutExtra("param_disable_organization_change", true);
            intent.PutExtra("param_disable_expensereport_change", true);
            Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
            intent.PutExtra("param_receipt_new", true);
            intent.PutExtra("param_readonly", false);                
            intent.PutExtra("param_organization_id", CoreFacade.Instance.ExpenseReportTransaction.Report.OrganizationId);
            StartActivityForResult(intent, 2);
        }

        /// <summary>
        /// Completes true at once for any record not marked DELETED. For a deleted record it asks
        /// the user. OK restores the record to NORMAL, clears IsChanged, stores it through
        /// CoreFacade and sets _expenseWasReverted before completing true. Any other answer
        /// completes false, and the caller opens nothing.
        /// </summary>
        private async Task<bool> DeletedRecordIsReverted(ExpenseRecord record)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            if (record.Status == StatusType.DELETED)
            {

                DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this);
                dialogHelper.AskForConfirmation(
                                 StringResourceAccessor.GetString("DELETED"),
                                 StringResourceAccessor.GetString("EXPENSE_MARKED_FOR_DELETION"),
                                 StringResourceAccessor.GetString("YES"),
                                 StringResourceAccessor.GetString("NO"),
                                 (result) =>
                                 {
                                     if (result.Result == DialogHelper.DialogResult.OK)
                                     {
                                         _expenseWasReverted = true;
                                         record.Status = StatusType.NORMAL;
                                         record.IsChanged = false;
                                         CoreFacade.Instance.UpdateExpenseRecord(record);
                                         tcs.SetResult(true);
                                     }
                                     else
                                     {
                                         tcs.SetResult(false);
                                     }
                                 });
                // The await finishes only when the dialog callback sets the completion source.
                return await tcs.Task;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Marks the screen dirty, takes the tapped expense out of the report, then rebuilds both
        /// tables so the expense moves from the included list to the excluded one.
        /// </summary>
        private async void HandleExcludeExpense(View view)
        {
            Tag tag = view.Tag as Tag;

            if (tag != null && tag.ExpenseHolder != null && tag.ExpenseHolder.Expense != null)
            {
                SetDirty(true);
                await CoreFacade.Instance.ExpenseReportTransaction.IncludeExpenseInReport(tag.ExpenseHolder.Expense.Id, false);
                PopulateIncludedExpensesViewData();
                PopulateExcludedExpensesViewData();
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced); //Force full collection of all generations
            }

            // Runs even when the tag was unusable. The remove-all button is hidden once nothing is
            // included, and the add-all button is made visible in both branches.
            if (CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.List.Count() <= 0)
            {
                _btnExcludeAll.Visibility = ViewStates.Invisible;
                _btnIncludeAll.Visibility = ViewStates.Visible;
            }
            else
            {
                _btnIncludeAll.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Shows a warning before adding a card expense. The not-booked text is used when the
        /// capture has expired, otherwise the refund text, followed by the confirm question. Only
        /// CANCEL gives false; every other result, OK included, gives true.
        /// </summary>
        protected async Task<bool> AddEvenIfRefundOrTimeout(ExpenseRecord expense)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            DialogHelper dialogHelper = new DialogHelper(this.SupportFragmentManager, this);

            dialogHelper.AskForConfirmation(
                             StringResourceAccessor.GetString("WARNING"),
                             (expense.ReceiptVerification.CardTransaction.TCaptureExpired ? StringResourceAccessor.GetString("TRANSACTION_NOT_BOOKED") : StringResourceAccessor.GetString("TRANSACTION_REFUND_MSG")) + " " + StringResourceAccessor.GetString("CONFIRM_ADD_EXPENSE_TO_REPORT"),
                             StringResourceAccessor.GetString("YES"),
                             StringResourceAccessor.GetString("NO"),
                             (result) =>
                             {
                                 if (result.Result == DialogHelper.DialogResult.CANCEL)
                                 {
                                     tcs.SetResult(false);
                                 }
                                 else
                                 {
                                     tcs.SetResult(true);
                                 }
                             });
            return await tcs.Task;
        }

        #endregion

        #region Populate UI
        /// <summary>
        /// Writing only when the text differs avoids needless SetText calls, which would move the
        /// cursor and fire any text-change listeners.
        /// </summary>
        protected void PopulateNameViewData()
        {
            _name = GetName();
            if (_etName != null && _etName.EditText.Text != _name)
                _etName.EditText.SetText(_name, TextView.BufferType.Normal);
        }

        protected void PopulateCommentViewData()
        {
            // The field is refreshed even when there is no comment view to show it in.
            _comment = GetComment();
            if (_etComment == null)
                return;
            string comment = _etComment.EditText.Text;
            if (_etComment != null && comment != _comment)
                _etComment.EditText.SetText(_comment, TextView.BufferType.Normal);
        }

        /// <summary>
        /// A selection of -1 means no index has been resolved yet, so it is looked up from the
        /// report's CostCenterId. FindIndex returns -1 on no match, which shows an empty field and
        /// retries the lookup on the next call. Example: cost centers with ids 5 and 9 and report
        /// id 9 give index 1, showing the second name.
        /// </summary>
        protected void PopulateCostCenterData()
        {
            if (!_usesCostCenters || _costCenters == null || _costCenters.Count == 0)
                return;

            if (_spinnerSelectionCostCenter == -1)
            {
                _spinnerSelectionCostCenter = _costCenters.FindIndex(x => x.Id == CoreFacade.Instance.ExpenseReportTransaction.Report.CostCenterId);
            }
            if (_spinnerSelectionCostCenter >= 0)
                _tilCostCenter.EditText.Text = _costCenters[_spinnerSelectionCostCenter].Name;
            else
                _tilCostCenter.EditText.Text = "";
        }

        /// <summary>
        /// Same resolution as cost centers, using the report's ProjectId against _projects, with -1
        /// meaning not yet resolved or not found.
        /// </summary>
        protected void PopulateProjectData()
        {

            if (!_usesProjects || _projects == null || _projects.Count == 0)
                return;

            if (_spinnerSelectionProject == -1)
            {
                _spinnerSelectionProject = _projects.FindIndex(x => x.Id == CoreFacade.Instance.ExpenseReportTransaction.Report.ProjectId);
            }
            if (_spinnerSelectionProject >= 0)
                _tilProject.EditText.Text = _projects[_spinnerSelectionProject].Name;
            else
                _tilProject.EditText.Text = "";
        }

        /// <summary>
        /// Rebuilds the recipient rows from _recipients. It does nothing until the table exists and
        /// the list is set.
        /// </summary>
        protected void PopulateRecipientsTableData()
        {
            if (_recipientsTableLayout == null || _recipients == null)
                return;

            //Clear the table            
            for (int i = 1; i < _recipientsTableLayout.ChildCount;)
                _recipientsTableLayout.RemoveViewAt(i);

            foreach (Recipient recipient in _recipients)
            {

                TableRow row = new TableRow(this);

                View view_recepient = LayoutInflater.Inflate(Resource.Layout.expense_recipients_row, null);
                // The row's root tag points back at its TableRow.
                Tag rootTag = new Tag();
                rootTag.RootView = row;
                view_recepient.Tag = rootTag;

                ImageView imageView = view_recepient.FindViewById<ImageView>(Resource.Id.iv_add_email_for_receipient);
                // The Tag read back after SetDispatcher is filled with the row view and the
                // recipient's Identifier, so handlers reading the tag get both. The same setup is
                // repeated for the email text and the delete icon.
                SetDispatcher(imageView, Resource.Id.iv_add_email_for_receipient, HandleAddEmail, false);
                Tag modelTag = imageView.Tag as Tag;
                modelTag.RootView = view_recepient;
                modelTag.UniqueID = recipient.Identifier;

                TextView tvEmail = view_recepient.FindViewById<TextView>(Resource.Id.tv_receipient_email);
                tvEmail.SetText(recipient.EMail, TextView.BufferType.Normal);
                SetDispatcher(tvEmail, Resource.Id.tv_receipient_email, HandleEditEmail, false);
                modelTag = tvEmail.Tag as Tag;
                modelTag.RootView = view_recepient;
                modelTag.UniqueID = recipient.Identifier;

                imageView = view_recepient.FindViewById<ImageView>(Resource.Id.iv_receipient_delete);
                SetDispatcher(imageView, Resource.Id.iv_receipient_delete, HandleDeleteRecipient, false);
                modelTag = imageView.Tag as Tag;
                modelTag.RootView = view_recepient;
                modelTag.UniqueID = recipient.Identifier;

                // Each row fills the width and is 60 dp tall, converted to pixels for this
                // screen's density.
                row.AddView(view_recepient, new TableRow.LayoutParams(-1, (int)(ScreenMetrics.DpToPixels(60, this))));

                //Add row to TableLayout.
                _recipientsTableLayout.AddView(row);


            }

        }
        #endregion

    }
}
