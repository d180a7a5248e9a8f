/*
 * Lets the user pick one of an organization's unused, disconnected expense records and connect it
 * to a card transaction. OnCreate reads the organization, optional existing expense record and
 * transaction ids from the intent, and finishes with a Canceled result if any required lookup is
 * missing. RebuildTags turns the records into list rows, and OnResume attaches the adapter. A row
 * click asks for confirmation, then either swaps the existing record for the chosen one over the
 * network or sets the transaction's voucher, sets the result and finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back", Icon = "@drawable/icon",
        ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorPortrait)]
    public class TransactionExpenseListActivity: Android.Support.V7.App.AppCompatActivity, View.IOnClickListener, AdapterView.IOnItemClickListener
    {
        protected Application _app;
        protected ListView _listView;
        protected IList<ViewTag> _tags = new List<ViewTag>();
        protected GenericListAdapter _adapter;
        protected string _orgId;
        /// <summary>
        /// When this id is passed and its record is found, a confirmed pick swaps records instead
        /// of linking a voucher.
        /// </summary>
        protected string _exitingExpenseRecordId;
        protected ExpenseRecord _existingExpenseRecord;

        protected Organization _organization;
        protected CardTransaction _transaction;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.organization_list_activity);
            SupportActionBar.Title = StringResourceAccessor.GetString("PICK_EXPENSE", null);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _listView = FindViewById(Android.Resource.Id.List) as ListView;
            _listView.SetBackgroundColor(Helpers.IsDarkMode() ? Android.Graphics.Color.Black : Android.Graphics.Color.White);
            _listView.OnItemClickListener = this;

            _orgId = Intent.GetStringExtra("param_organization_id");
            _exitingExpenseRecordId = Intent.GetStringExtra("param_expense_record_id");

            string transactionId = Intent.GetStringExtra("param_transaction_id");

            if(_exitingExpenseRecordId != null)
            {
                _existingExpenseRecord = CoreFacade.Instance.GetExpenseRecord(_exitingExpenseRecordId);
            }

            // Cancels when the organization id is missing, or when an existing record was loaded
            // without a transaction id. The toast appears only if the transaction id is null, so a
            // missing organization id with transaction id "t1" cancels silently.
            if(null == _orgId || (_existingExpenseRecord != null && transactionId == null))
            {
                if (transactionId == null)
                {
                    Toast.MakeText(this, "This expense is not connected to a card transaction so can not continue. Please contact support", ToastLength.Long).Show();
                }
                SetResult(Result.Canceled);
                Finish();
                return;
            }

            _organization = CoreFacade.Instance.GetOrganization(_orgId);
            if(null == _organization)
            {
                SetResult(Result.Canceled);
                Finish();
                return;
            }

            // Only an empty transaction id can still reach here, because the earlier check already
            // cancels when it is null.
            if(string.IsNullOrEmpty(transactionId))
            {
                SetResult(Result.Canceled);
                Finish();
                return;
            }

            _transaction = CoreFacade.Instance.GetCardTransaction(transactionId);
            if(null == _transaction)
            {
                SetResult(Result.Canceled);
                Finish();
                return;
            }

            RebuildTags();

            // The adapter is only created here; OnResume attaches it to the list.
            _adapter = new GenericListAdapter(this, _tags, true, null);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // The first resume attaches the adapter. Later resumes only ask it to redraw, and
            // since RebuildTags runs only in OnCreate, the rows stay the same.
            if (_listView.Adapter == null)
            {
                _listView.Adapter = _adapter;
            }
            else if (_adapter != null)
            {
                _adapter.NotifyDataSetChanged();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Clears the listener so the list view no longer holds a reference to this activity.
            _listView.OnItemClickListener = null;
        }

        protected void RebuildTags()
        {
            _tags.Clear();

            // Records are ordered by verification date, newest first, and copied to a list before
            // the rows are built.
            IEnumerable<ExpenseRecord> expenseRecords = CoreFacade.Instance.GetUnusedDisconnectedExpenseRecordsByOrganization(_orgId).OrderByDescending(e => e.Verification.Date);
            foreach(ExpenseRecord er in expenseRecords.ToList())
            {
                ExpenseCategory expenseCategory = er.GetExpenseCategory(_organization);
                // Each row keeps the record's Id in UniqueidStr, which both click handlers use to
                // fetch the record again.
                _tags.Add(new ViewTag()
                {
                    Amount = er.Verification.AmountFormatted,
                    StringValue = Helpers.FormatDateTime((DateTime)er.Verification.Date, CoreFacade.Instance.Person.Preferences),
                    UniqueidStr = er.Id,
                    Title = er.Verification.Description,
                    ImageUrl = expenseCategory != null ? Helpers.IsDarkMode() ? expenseCategory.InvertedIconUrl : expenseCategory.IconUrl : null,
                    Type = ViewTag.TagType.ONGOING_EXPENSE_PICK,
                    ItemType = -3,
                    IsChanged = er.IsChanged,
                    Uniqueid = er.Identifier,
                    VerificationType = er.VerificationType,
                    Listener = this
                });
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if(item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            ViewTag tag = view.Tag as ViewTag;
            if(tag != null)
            {
                DialogHelper dh = new DialogHelper(SupportFragmentManager, this, null);

                // The confirmation text names the target transaction and its formatted amount. The
                // callback runs only after the user answers.
                dh.AskForConfirmation(StringResourceAccessor.GetString("CONNECT_EXPENSE"), StringResourceAccessor.GetString("WANT_TO_CONNECT_EXPENSE_TO_TRANSACTION") + ": " + _transaction.Description + " (" + _transaction.AmountFormatted + ")", StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"), async (DialogHelper.AskResult result) =>
                {

                    if (result.Result == DialogHelper.DialogResult.OK)
                    {
                        // The record is fetched again by id at confirm time. If it is gone, the
                        // callback returns before Finish and the activity stays open.
                        ExpenseRecord selectedRecord = CoreFacade.Instance.GetExpenseRecord(tag.UniqueidStr);

                        if (null == selectedRecord)
                            return;

                        if (_existingExpenseRecord != null)
                        {
                            // Without a network the result is Canceled. Finish below still runs,
                            // so the activity closes without swapping.
                            if(!Helpers.HasNetworkConnection(this))
                            {
                                Toast.MakeText(this, StringResourceAccessor.GetString("NETWORK_ERROR"), ToastLength.Long).Show();
                                SetResult(Result.Canceled);
                            }
                            else
                            {
                                // The swap is awaited before the result is set. The caller
                                // receives the chosen record's id under the same extra name used
                                // for input.
                                await CoreFacade.Instance.SwopExpenseRecordForCardTransactionAsync(_existingExpenseRecord, selectedRecord);

                                var data = new Intent();
                                data.PutExtra("param_expense_record_id", selectedRecord.Id);

                                SetResult(Result.Ok, data);
                            }
                            
                        }
                        else
                        {

                            // With no existing record, the transaction is linked by pointing its
                            // VoucherId at the chosen record's receipt verification.
                            _transaction.VoucherId = selectedRecord.ReceiptVerification.Id;
                            CoreFacade.Instance.UpdateCardTransaction(_transaction, true);
                            SetResult(Result.Ok);

                        }

                        Finish();
                    }
                });
            }
        }

        /// <summary>
        /// Reached through the Listener set on each ViewTag. It opens the expense for viewing
        /// instead of connecting it.
        /// </summary>
        public void OnClick(View v)
        {
            ViewTag tag = v.Tag as ViewTag;
            if(tag != null)
            {
                ExpenseRecord expenseRecord = CoreFacade.Instance.GetExpenseRecord(tag.UniqueidStr);
                if(expenseRecord != null)
                {
                    Helpers.ShowExpense(expenseRecord, this, true);
                }
            }
        }
    }
}
