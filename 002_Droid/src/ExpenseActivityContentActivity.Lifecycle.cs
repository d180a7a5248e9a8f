/*
 * Runs the lifecycle, background-update handling and save and preview flows of a screen that edits
 * one expense report held in CoreFacade's report transaction. InitTransactionAsync opens the
 * transaction behind a progress dialog and registers the activity as the script callback. After
 * that, the update and upload event handlers refresh views on the UI thread, but only when
 * _doRedrawUIOnUpdate is set and the event names at least one identifier. Saving goes in this
 * order: a staleness check, validation, an optional confirmation, a background commit, then an
 * optional reload and upload, and finally closing through OnBackPressed. PreviewReport reuses the
 * same save path. The flags _isDirty, _hasChanged, _isQuitting and _disableDispatch link these
 * paths, and the transaction is closed before the screen finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Service = com.torrolix.mobile.core.BL.Service;
using RelativeLayout = Android.Widget.RelativeLayout;
using Android.Text;
using Android.Views.InputMethods;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Media;
using System.IO;
using Uri = Android.Net.Uri;

namespace com.torrolix.mobile.droid
{
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity, View.IOnClickListener, IJintScriptCallback, AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        /// <summary>
        /// Awaits each IncludeExpenseInReport call in turn to exclude every included expense, then
        /// rebuilds both lists once, marks the screen dirty and swaps the Exclude all button for
        /// Include all. The dialog's message is reset to the loading text at the end because
        /// InitTransactionAsync shows the same dialog instance and expects that text.
        /// </summary>
        async void HandleExcludeAllExpense(object sender, System.EventArgs e)
        {
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("REMOVING_ALL_EXPENSES_FROM_REPORT"));
            _progressDialogInitTransaction.Show();
            // Each exclusion is awaited before the next one starts, so the core receives the calls
            // strictly one after another.
            foreach (var expenseRecord in CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.List)
            {
                await CoreFacade.Instance.ExpenseReportTransaction.IncludeExpenseInReport(expenseRecord.Id, false);
            }
            PopulateIncludedExpensesViewData();
            PopulateExcludedExpensesViewData();
            SetDirty(true);
            _btnExcludeAll.Visibility = ViewStates.Invisible;
            _btnIncludeAll.Visibility = ViewStates.Visible;
            _progressDialogInitTransaction.Dismiss();
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("LOADING"));
        }

        /// <summary>
        /// Returns false if the report has to be downloaded.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckReportLastUpdate()
        {
            // The result is set before the user answers the dialog, so this returns false at once
            // for a stale report. The dialog callback later finishes the screen on its own.
            var tcs = new TaskCompletionSource<bool>();

            if (await CoreFacade.Instance.IsReportOld(_reportId))
            {
                // Ask the user for confirmation, since the user will loose all unsaved changes.
                new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
                    StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_OUT_OF_SYNC"),
                    StringResourceAccessor.GetString("OK"), delegate (DialogHelper.AskResult result) {
                        // Closing the transaction discards the unsaved edits the dialog warned
                        // about, before the screen finishes.
                        CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();

                        // We want to update the UI in the main activity
                        var resultData = new Intent();
                        // The result intent carries the report id with Result.Canceled, so the
                        // receiving screen knows which report to fetch again.
                        resultData.PutExtra("param_reload_reportid_after_download", _reportId);
                        SetResult(Result.Canceled, resultData);
                        Finish();
                    });
                tcs.SetResult(false);
            }
            else
            {
                tcs.SetResult(true);
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Opens the transaction for an existing report. It waits for any running sync while the
        /// progress dialog is shown, opens the transaction, registers this activity as the script
        /// callback and then dismisses the dialog. The int from CoreFacade is returned unchanged.
        /// The dirty flag starts as _newExpense, so a new report counts as unsaved from the
        /// beginning.
        /// </summary>
        protected async Task<int> InitTransactionAsync(String reportId, bool keepNewObjectsInMemory, bool keepUpdatesInMemory )
        {
            await Helpers.WaitForSyncToBeDone(_progressDialogInitTransaction);
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("LOADING"));
            int result = await CoreFacade.Instance.InitExpenseReportTransactionAsync(reportId, keepNewObjectsInMemory, keepUpdatesInMemory);
           
            CoreFacade.Instance.SetJintCallback(this);
            _progressDialogInitTransaction.Dismiss();
            SetDirty(_newExpense);
            
            return result;
        }

        /// <summary>
        /// Follows the same sequence as the report-id overload, but has the core create a report
        /// for an organization with the given name. The string result from the core is passed
        /// through without interpretation.
        /// </summary>
        protected async Task<string> InitTransactionAsync(String organizationId, String name, bool keepNewObjectsInMemory, bool keepUpdatesInMemory )
        {
            await Helpers.WaitForSyncToBeDone(_progressDialogInitTransaction);
            _progressDialogInitTransaction.SetMessage(StringResourceAccessor.GetString("LOADING"));
            var result = await CoreFacade.Instance.InitExpenseReportTransactionAsync(organizationId, name, keepNewObjectsInMemory, keepUpdatesInMemory);
            CoreFacade.Instance.SetJintCallback(this);
            _progressDialogInitTransaction.Dismiss();
            SetDirty(_newExpense);
            return result;
        }

        protected override void OnResume()
        {
            // This flag is cleared on every resume, so it only describes the period after the
            // current resume.
            _expenseActivityStarted = false;
            if (_newExpense)
                SupportActionBar.Title = StringResourceAccessor.GetString("ADD_ACTIVITY");
            else
                SupportActionBar.Title = StringResourceAccessor.GetString("EDIT_ACTIVITY");

            // Posting to the root view runs the keyboard hide on the UI thread 500 ms later, after
            // OnResume has returned, instead of during the resume itself.
            _root.PostDelayed(() =>
            {
                Helpers.HideSoftKeyboard(this);
            }, 500 );

            base.OnResume();
        }

        /// <summary>
        /// Returns an empty string instead of null, so callers can put the value straight into a
        /// text field.
        /// </summary>
        string GetComment()
        {
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.Comment != null)
            {
                return CoreFacade.Instance.ExpenseReportTransaction.Report.Comment;
            }
            return "";
        }

        /// <summary>
        /// Returns an empty string instead of null, like GetComment, so the name can be bound
        /// directly.
        /// </summary>
        string GetName()
        {
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.Name != null)
            {
                return CoreFacade.Instance.ExpenseReportTransaction.Report.Name;
            }
            return "";
        }

        /// <summary>
        /// Does nothing while the organization pk is null. RECEIPT opens ReceiptActivity as a new,
        /// editable receipt. Any other non-NONE type opens the category list only when the
        /// organization uses expense categories. The launched screen receives flags that lock the
        /// organization and report, plus the organization id.
        /// </summary>
        private void AddExpense(VerificationType verType = VerificationType.NONE)
        {
            if( pk == null )
                return;

            // The launched screen gets the current report through the application object, not
            // through the intent.
            Application.TheApplication.ExpenseReport = CoreFacade.Instance.ExpenseReportTransaction.Report;
            // The result comes back to OnActivityResult under request code 2.
            int requestCode = 2;
            bool usesExpenseCategories = pk.UsesExpenseCategories;
            Intent intent = null;
            if (verType == VerificationType.RECEIPT)
            {
                intent = new Intent(this, typeof(ReceiptActivity));
                intent.PutExtra("param_receipt_new", true);
                intent.PutExtra("param_readonly", false);
            }
            else if( verType != VerificationType.NONE && usesExpenseCategories )
            {
                intent = new Intent(this, typeof(ExpenseCategoryListActivity));
                intent.PutExtra("param_verification_type", (int)verType);
            }
            intent.PutExtra("param_disable_organization_change", true);
            intent.PutExtra("param_disable_expensereport_change", true);
            intent.PutExtra("param_organization_id", pk.Id);
            StartActivityForResult(intent, requestCode);
        }


        /// <summary>
        /// Views are rebuilt and refilled from the transaction state before _activityStarted is
        /// set, so the restored screen reflects the core's data.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            BuildUI();
            PopulateViewData();
            _activityStarted = true;
        }

        /// <summary>
        /// Writes the transaction state first, then the screen's own fields, and stores recipients
        /// as a JSON string from the core serializer. An OutOfMemoryError anywhere in the block is
        /// swallowed, so any keys after the failing step are simply not written.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
            try
            {
                base.OnSaveInstanceState(outState);

                CoreFacade.Instance.ExpenseReportTransaction.OnSaveInstanceState(outState);

                // These key names must match the ones read back when the saved state is restored.
                outState.PutString("param_exense_report_id", _reportId);
                outState.PutString("param_organization_id", _organizationId);
                outState.PutBoolean("param_new_expense", _newExpense);
                outState.PutBoolean("IsDirty", _isDirty);
                outState.PutBoolean("Readonly", _readonly);
                outState.PutBoolean("ExpenseReverted", _expenseWasReverted);

                String recipientsJsonString = com.torrolix.mobile.core.SAL.Helpers.Serialize(_recipients);
                outState.PutString("Recipients", recipientsJsonString);
            }
            catch (Java.Lang.OutOfMemoryError)
            {
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
        }

        /// <summary>
        /// Returns true as soon as any expense-management service of the organization has
        /// ShowOpenEmailField set. It returns false otherwise, including when there are no
        /// services. pk must be non-null.
        /// </summary>
        private bool ShowEmail()
        {
            foreach (Service service in pk.Services)
            {
                if (service.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE && service.ShowOpenEmailField)
                    return true;
            }
            return false;
        }

        private void HandleSynchronized(object sender, System.EventArgs e)
        {

            // All sync-finished handling is delegated to _syncHelper.
            _syncHelper.Delegate(sender, e);

        }

        /// <summary>
        /// Report-level updates refresh the name, comment, recipients and enabled state, but not
        /// the expense lists. A null or empty identifier list means nothing changed, so nothing is
        /// redrawn.
        /// </summary>
        private void HandleExpenseReportsUpdated(object sender, UpdateFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateNameViewData();
                    PopulateCommentViewData();
                    InitializeRecipients();
                    PopulateRecipientsTableData();
                    EnableDisableViews();
                }
            });
            
        }

        /// <summary>
        /// Expense-record updates refresh everything a report update does, plus both expense lists,
        /// because a record change can move totals or membership.
        /// </summary>
        private void HandleExpenseRecordsUpdated(object sender, UpdateFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateNameViewData();
                    PopulateCommentViewData();
                    InitializeRecipients();
                    PopulateRecipientsTableData();
                    PopulateIncludedExpensesViewData();
                    PopulateExcludedExpensesViewData();
                    EnableDisableViews();
                }
            });
        }

        /// <summary>
        /// Receipt updates only touch the two expense lists and the enabled state.
        /// </summary>
        private void HandleReceiptsUpdated(object sender, UpdateFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateIncludedExpensesViewData();
                    PopulateExcludedExpensesViewData();
                    EnableDisableViews();
                }
            });
        }

        /// <summary>
        /// Unlike the update handler, a report upload redraws the recipients table without calling
        /// InitializeRecipients first.
        /// </summary>
        private void HandleExpenseReportsUploaded(object sender, UploadFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateNameViewData();
                    PopulateCommentViewData();
                    PopulateRecipientsTableData();
                    EnableDisableViews();
                }
            });
        }

        /// <summary>
        /// Receipt uploads refresh only the two expense lists and the enabled state.
        /// </summary>
        private void HandleReceiptsUploaded(object sender, UploadFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateIncludedExpensesViewData();
                    PopulateExcludedExpensesViewData();
                    EnableDisableViews();
                }
            });
        }


        /// <summary>
        /// Expense-record uploads refresh the same views as receipt uploads.
        /// </summary>
        private void HandleExpenseRecordsUploaded(object sender, UploadFinishedEventArgs args)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Populate new values or refresh the view
                    PopulateIncludedExpensesViewData();
                    PopulateExcludedExpensesViewData();
                    EnableDisableViews();
                }
            });
        }

        public void HandleCustomScriptsUpdated(object sender, UpdateFinishedEventArgs args)
        {
            // While a preview is running, script updates are dropped entirely and are not replayed
            // later.
            if (_disableDispatch)
            {
                return;
            }

            // Unlike the other handlers, the identifier check happens before switching to the UI
            // thread, so empty events never post any work.
            if (args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
            {
                Helpers.SafeRunOnUiThread(this, () =>
                {
                    if (_doRedrawUIOnUpdate)
                    {
                        // A script change rebuilds the whole UI through BuildUI and then
                        // repopulates it, instead of refreshing single views.
                        BuildUI();
                        PopulateViewData();
                    }
                });
            }
        }

        public void HandleOrganizationUpdated(object sender, UpdateFinishedEventArgs args)
        {
            // The organization is reloaded even while dispatch is disabled, so later code such as
            // AddExpense and ShowEmail sees current data.
            pk = CoreFacade.Instance.GetOrganization(_organizationId);
            if (_disableDispatch)
            {
                return;
            }

            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_doRedrawUIOnUpdate && args.AffectedIdentifiers != null && args.AffectedIdentifiers.Count > 0)
                {
                    // Only the cost center and project parts depend on the organization, so only
                    // those are set up again and filled.
                    SetupCostCenterUI();
                    SetupProjectUI();
                    PopulateCostCenterData();
                    PopulateProjectData();
                    EnableDisableViews();
                }
            });
        }

        /// <summary>
        /// Closes the transaction and finishes without setting a result.
        /// </summary>
        private void HandleUnauthorizedAccess(object sender, EventArgs e)
        {
            CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
            // Invoke close screen
            Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Clearing the script callback stops the core from calling into this destroyed
            // activity.
            CoreFacade.Instance.SetJintCallback(null);
            _root?.RemoveAllViews();
            CoreFacade.Instance.Synchronized -= HandleSynchronized;
            if (_syncHelper != null)
                _syncHelper.Dispose();
            // Both subscriptions removed here must match the ones added when the screen started,
            // or the handlers would keep the activity alive.
            Utilities.UnauthorizedAccess -= HandleUnauthorizedAccess;
        }

        public override void OnBackPressed()
        {
            // Unsaved changes exist if either the screen flag or the transaction reports dirty.
            if (_isDirty || CoreFacade.Instance.ExpenseReportTransaction.IsDirty())
            {
                new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("WARNING"),
                    StringResourceAccessor.GetString("WARN_LOOSE_CHANGES"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), delegate (DialogHelper.AskResult result) {
                        // NO keeps the screen open and clears _isQuitting, which SaveReport sets
                        // just before it calls this method.
                        if (result.Result == DialogHelper.DialogResult.CANCEL)
                        {
                            _isQuitting = false;
                            return;
                        }
                        
                        // CloseTransaction returns false while an upload is running. In that case
                        // the screen stays open and shows a toast instead of leaving.
                        if (CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction())
                        {
                            base.OnBackPressed();
                        }
                        else
                        {
                            Toast.MakeText(this, StringResourceAccessor.GetString("UPLOADING_IN_PROGRESS"), ToastLength.Long).Show();
                        }
                    });
            }
            else
            {
                // With no unsaved changes, a successful earlier save (_hasChanged) is reported as
                // Result.Ok plus a changed flag, so the caller can refresh.
                if (_hasChanged)
                {
                    // We want to update the UI in the main activity
                    var resultData = new Intent();
                    resultData.PutExtra("param_expensereport_changed", true);
                    SetResult(Result.Ok, resultData);
                }

                CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                base.OnBackPressed();
            }
        }


        /// <summary>
        /// Returns false for a stale report, a report that no longer exists (the screen closes with
        /// Canceled), blocked or declined validation, a failure reported by
        /// CheckAndUpdateExpenseReport, or an exception in the background commit. doUpload is
        /// passed to Commit. syncUpload reloads the transaction and uploads right away.
        /// saveAndClose leaves the screen after a success.
        /// </summary>
        protected async Task<bool> SaveReport(bool saveAndClose = true, bool doUpload = true, bool syncUpload = false)
        {
            if (!await CheckReportLastUpdate())
                return false;

            // Make sure that the report transaction exists.
            if (await Helpers.GetExpenseReportAsync(this.SupportFragmentManager, this, _reportId) == null)
            {
                CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                SetResult( Result.Canceled );
                Finish();
                return false;
            }

            // tcs carries the commit outcome from the callback and background task, and
            // confirmationTcs carries the user's answer to validation problems.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            bool result = false;

            TaskCompletionSource<bool> confirmationTcs = new TaskCompletionSource<bool>();
            
            // Validate all data that we want to save
            var response = await CoreFacade.Instance.Validate();

            // An empty response saves at once. Problems that CanSave accepts are shown with a
            // save-anyway question. Any other problems show the fatal text in an alert and stop
            // the save.
            if (response.Count > 0)
            {
                if (ValidateResponse.CanSave(response))
                {
                    Helpers.SafeRunOnUiThread(this, () =>
                    {
                        new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(
                            StringResourceAccessor.GetString("VALIDATION_FAILED"),
                            ValidateResponse.FormatText(response) + "\r\n" +
                            StringResourceAccessor.GetString("VALIDATION_FAILED_SAVE_ANYWAY"),
                            StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"),
                            delegate(DialogHelper.AskResult askResult)
                            {
                                if (askResult.Result == DialogHelper.DialogResult.OK)
                                {
                                    confirmationTcs.SetResult(true);
                                }
                                else
                                {
                                    confirmationTcs.TrySetResult(false);
                                }
                            });
                    });
                }
                else
                {
                    new Helpers.Alert(ValidateResponse.FormatFatalText(response), 
                        StringResourceAccessor.GetString("ERROR"), this, null );
                    confirmationTcs.SetResult(false);
                }
            }
            else
            {
                confirmationTcs.SetResult(true);
            }

            var confirmed = await confirmationTcs.Task;
            if (!confirmed)
            {
                return confirmed;
            }

            // When the screen stays open, the options menu is rebuilt so the save button shows the
            // new state.
            if (!saveAndClose)
            {
                // Update save button
                InvalidateOptionsMenu();
            }

            if (_isDirty || CoreFacade.Instance.ExpenseReportTransaction.IsDirty())
            {
                // -1 means no spinner selection and leaves the report's value unchanged. For
                // example, a selection of 2 sets CostCenterId to _costCenters[2].Id.
                if (_spinnerSelectionCostCenter != -1)
                {
                    CoreFacade.Instance.ExpenseReportTransaction.Report.CostCenterId = _costCenters[_spinnerSelectionCostCenter].Id;
                }

                // The project selection works the same way, indexing _projects.
                if (_spinnerSelectionProject != -1)
                {
                    CoreFacade.Instance.ExpenseReportTransaction.Report.ProjectId = _projects[_spinnerSelectionProject].Id;
                }

                // The screen's values are written into the report first. The commit then runs on a
                // thread-pool task, so the UI thread stays free to show SaveProcessCallback
                // progress.
                CheckAndUpdateExpenseReport(false, false, false, ok =>
                {
                    if (ok)
                    {
                        try
                        {
                            // The outer try only catches failures to start the task. Exceptions
                            // inside the task are caught by the inner try and turn into false.
                            Task.Run(async () =>
                            {
                              try
                              {
                                Utilities.WriteLine("Saving stuff");
                                CoreFacade.Instance.ExpenseReportTransaction.Commit(doUpload,
                                    PrepareContentBeforeSaving, SaveProcessCallback );

                                // For a synchronous upload, the transaction is reopened for the
                                // same report with the stored memory flags, behind the progress
                                // dialog. Then the report and its dependencies are uploaded and
                                // the dirty flag is cleared.
                                if (syncUpload)
                                {
                                    Helpers.SafeRunOnUiThread(this, () =>
                                    {
                                        _progressDialogInitTransaction.Show();
                                    });
                                    await CoreFacade.Instance.InitExpenseReportTransactionAsync(_reportId, _keepNewObjectsInMemory, _keepUpdatesInMemory);
                                    Helpers.SafeRunOnUiThread(this, () =>
                                    {
                                        _progressDialogInitTransaction.Dismiss();
                                    });

                                    await CoreFacade.Instance.UploadReportsAndDependencies();
                                    SetDirty(false);
                                }

                                // We want to update the UI in the main activity
                                _hasChanged = true;
                                tcs.SetResult(true);
                              }
                              catch (Exception taskEx)
                              {
                                  Utilities.WriteLine("{0}", taskEx.Message);
                                  tcs.TrySetResult(false);
                              }
                            });
                        }
                        catch (Exception ex)
                        {
                            Utilities.WriteLine("{0}", ex.Message);
                        }
                    }
                    else
                    {
                        // Update UI elements
                        Helpers.SafeRunOnUiThread(this, () =>
                        {
                            // On failure, the menu and views are refreshed so the screen matches
                            // the unsaved state, and the method returns false.
                            InvalidateOptionsMenu();
                            EnableDisableViews();
                        });

                        tcs.SetResult(false);
                    }
                });
            }
            else
            {
                // With nothing dirty, saving counts as a success without a commit.
                result = true;
                tcs.SetResult(result);
            }

            result = await tcs.Task;

            if (result && saveAndClose)
            {
                // _isDirty is cleared before OnBackPressed, so the close takes the path without a
                // confirmation unless the transaction itself is still dirty.
                _isQuitting = true;
                _isDirty = false;

                OnBackPressed();
            }

            return result;
        }

        /// <summary>
        /// Passed to Commit to turn a local image file into inline data. It decodes the file,
        /// compresses it to JPEG in memory, stores the bytes as Base64 in Data, clears Url,
        /// shortens FileName and deletes the file. An empty or missing file leaves the content
        /// untouched. Any exception shows a toast on the UI thread.
        /// </summary>
        private void PrepareContentBeforeSaving(Content content)
        {
            try
            {
                if (!string.IsNullOrEmpty(content.FileName))
                {
                    Java.IO.File fl = new Java.IO.File(content.FileName);
                    if (fl.Exists())
                    {
                        ExifInterface exif = new ExifInterface(content.FileName);
                        int orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, 0);

                        BitmapFactory.Options options = new BitmapFactory.Options();
                        // Full decoding is needed here because the pixels themselves are
                        // compressed, not just the image bounds.
                        options.InJustDecodeBounds = false;
                        options.InPurgeable = true;

                        Bitmap bm = BitmapFactory.DecodeFile(content.FileName, options);

                        MemoryStream byteStream = new MemoryStream();

                        bm.Compress(Bitmap.CompressFormat.Jpeg, SAVE_VIEW_ID, byteStream);
                        // The bitmap is recycled and disposed right after compression, so its
                        // native pixel memory is released before the byte array is built.
                        bm.Recycle();
                        bm.Dispose();

                        byte[] bytes = byteStream.ToArray();
                        // Base64 turns every 3 bytes into 4 characters, so a 300 KB JPEG becomes
                        // about 400 KB of text in Data.
                        content.Data = Convert.ToBase64String(bytes);
                        content.Url = null;
                        // A forced full collection reclaims the large bitmap and stream buffers
                        // before the next content is prepared.
                        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                        // Only the last path segment is kept, so "a/b/receipt.jpg" becomes
                        // "receipt.jpg".
                        if (content.FileName.Contains('/'))
                            content.FileName = new Java.IO.File(content.FileName).Name;
                        // A negative identifier is clamped to zero, so -3 becomes 0.
                        if (content.Identifier < 0)
                            content.Identifier = 0;
                        // The local file is deleted only after its data has been stored on the
                        // content.
                        fl.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                RunOnUiThread(() => Toast.MakeText(this, string.Format("Unable to prepare content: {0}", ex.Message), ToastLength.Short).Show());
            }
        }

        /// <summary>
        /// Receives the current and total item counts from Commit and updates whichever dialog is
        /// showing, checking the save dialog first. For example, current 2 and total 5 show the
        /// saving text followed by "(2/5)". If no dialog is showing, nothing changes.
        /// </summary>
        void SaveProcessCallback(int current, int total)
        {
            Helpers.SafeRunOnUiThread(this, () =>
            {
                if (_progressDialogSave.IsShowing)
                {
                    _progressDialogSave.SetMessage(string.Format("{0} ({1}/{2})", StringResourceAccessor.GetString("SAVING"), current, total) );
                }
                else if( _progressDialogPreview.IsShowing )
                {
                    _progressDialogPreview.SetMessage(string.Format("{0} ({1}/{2})", StringResourceAccessor.GetString("UPLOADING_DATA"), current, total));
                }
            });
        }

        /// <summary>
        /// Preview report in browser
        /// Make sure latest changes is saved first and
        /// disable dispatchtouch events while previewing, this to prevent touch
        /// events while waiting for preview website to exit.
        /// </summary>
        protected async void PreviewReport()
        {
            // Every early exit clears _disableDispatch, so touch events work again on the screen.
            if (!Helpers.HasNetworkConnection(this))
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("NETWORK_ERROR"), ToastLength.Long).Show();
                _disableDispatch = false;
                return;
            }

            if (CoreFacade.Instance.IsUploading())
            {
                Toast.MakeText(this, StringResourceAccessor.GetString("UPLOADING_IN_PROGRESS"), ToastLength.Long).Show();
                _disableDispatch = false;
                return;
            }

            // A stale report returns here, because the dialog from CheckReportLastUpdate finishes
            // the screen.
            if (!await CheckReportLastUpdate())
                return;

            // Pending changes must be saved before previewing, because the web page shows the
            // server's copy of the report.
            if ((CoreFacade.Instance.ExpenseReportTransaction.InTransaction &&
                 CoreFacade.Instance.ExpenseReportTransaction.IsDirty()) || _isDirty)
            {
                new DialogHelper(this.SupportFragmentManager, this).AskForConfirmation(StringResourceAccessor.GetString("SAVE"),
                    StringResourceAccessor.GetString("PREVIEW_NEED_SAVED_EXPENSEREPORT_MSG"),
                    StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), delegate (DialogHelper.AskResult result) {
                        // Only save report, do not upload anything since this is a local report
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // Populate model with latest data
                            CheckAndUpdateExpenseReport(false, true, true, async ok =>
                            {
                                if (ok)
                                {
                                    _progressDialogSave.Show();
                                    // Saves without closing and without an upload inside Commit,
                                    // but with syncUpload. This reloads the transaction and
                                    // uploads before the web view opens, so the server holds the
                                    // latest data.
                                    if (await SaveReport(false, false, true))
                                    {
                                        _progressDialogSave.Dismiss();
                                        // Update save button
                                        InvalidateOptionsMenu();
                                        PopulateIncludedExpensesViewData();
                                        PopulateExcludedExpensesViewData();
                                        EnableDisableViews();
                                        var browserIntent = new Intent(this, typeof(WebViewActivity));
                                        // The preview URL is the target's base API address plus
                                        // "expensereports/" and the report id, with an auth token
                                        // added by UriWithAuthToken.
                                        var url = Utilities.UriWithAuthToken($"{AppTargetSelector.Instance.CurrentTarget.BaseAPIURL}expensereports/{CoreFacade.Instance.ExpenseReportTransaction.Report.Id}");
                                        browserIntent.PutExtra("expense_preview_url", url);
                                        browserIntent.PutExtra("param_webview_use_cache", false );
                                        // Request code 37 identifies the preview result, and
                                        // caching is turned off so the page is loaded fresh.
                                        StartActivityForResult(browserIntent, 37);
                                    }
                                    else
                                    {
                                        _progressDialogSave.Dismiss();
                                    }
                                }
                                // Dispatch is turned back on whether or not the save succeeded.
                                _disableDispatch = false;
                            });
                        }
                        else
                        {
                            _disableDispatch = false;
                            return;
                        }
                    });
            }
            else
            {
                // Populate model with the latest data from the UI 
                CheckAndUpdateExpenseReport(false, true, true, ok =>
                {
                    if (ok)
                    {
                        var browserIntent = new Intent(this, typeof(WebViewActivity));
                        var url = Utilities.UriWithAuthToken($"{AppTargetSelector.Instance.CurrentTarget.BaseAPIURL}expensereports/{CoreFacade.Instance.ExpenseReportTransaction.Report.Id}");
                        browserIntent.PutExtra("expense_preview_url", url);
                        browserIntent.PutExtra("param_webview_use_cache", false);
                        StartActivityForResult(browserIntent, 37);
                    }

                    _disableDispatch = false;
                });
            }
        }
    }
}
