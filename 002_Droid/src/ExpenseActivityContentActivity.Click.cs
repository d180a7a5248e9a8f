/*
 * Handles a click on an expense view by adding that expense to the current report. The expense
 * comes from the view's Tag. An expense backed by a card transaction first needs the user's
 * confirmation, and the core report transaction then validates the inclusion. On success both
 * expense lists are repopulated. The include-all and exclude-all buttons are then updated from the
 * excluded list's size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;


using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DL;
using com.torrolix.mobile.core.jint;
using static com.torrolix.mobile.droid.Helpers;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.droid.Adapters;

using Formatting = Newtonsoft.Json.Formatting;

namespace com.torrolix.mobile.droid
{
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity, View.IOnClickListener, IJintScriptCallback,
     AdapterView.IOnItemClickListener, View.IOnTouchListener
    {
        async void OnClickListener(View view)
        {
            // Either cast may yield null, and a view without a Tag goes straight to the button
            // update below.
            var tag = view.Tag as Tag;
            var rb = view as RadioButton;

            if (tag != null)
            {
                // An expense equal to _exlcudedExpenseRecord is not included, and the radio button
                // is unchecked instead.
                if (tag.ExpenseHolder != null && tag.ExpenseHolder.Expense != null && tag.ExpenseHolder.Expense != _exlcudedExpenseRecord)
                {
                    var comfirm = true;
                    // Only an expense whose receipt verification carries a card transaction with
                    // an event type asks for confirmation, and all others proceed directly.
                    if (tag.ExpenseHolder.Expense.ReceiptVerification != null && tag.ExpenseHolder.Expense.ReceiptVerification.CardTransaction != null && tag.ExpenseHolder.Expense.ReceiptVerification.CardTransaction.EventType != null)
                    {
                        comfirm = await Alert.Confirm(StringResourceAccessor.GetString("WANT_TO_INCLUDE_CARD_TRANSACTION"), this);
                    }

                    if (comfirm)
                    {
                        var response = await CoreFacade.Instance.ExpenseReportTransaction.IncludeExpenseInReport(tag.ExpenseHolder.Expense.Id, true);

                        // A non-empty response holds validation messages, so the failure is shown
                        // and the button is unchecked to match.
                        if (response.Count > 0)
                        {
                            new Alert(ValidateResponse.FormatText(response), StringResourceAccessor.GetString("VALIDATION_FAILED"), this);
                            if (rb != null)
                                rb.Checked = false;
                        }
                        else
                        {
                            // Marks the report as changed and refreshes both lists after the
                            // inclusion.
                            SetDirty(true);
                            PopulateIncludedExpensesViewData();
                            PopulateExcludedExpensesViewData();
                            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, false);
                        }
                    }
                    else
                    {
                        rb.Checked = false;
                    }
                }
                else
                {
                    rb.Checked = false;
                }
            }

            // Runs after every click, whatever the outcome, and an empty excluded list hides the
            // include-all button.
            if (CoreFacade.Instance.ExpenseReportTransaction.ExcludedExpenses.List.Count() <= 0)
            {
                _btnIncludeAll.Visibility = ViewStates.Invisible;
                _btnExcludeAll.Visibility = ViewStates.Visible;
            }
            else
            {
                _btnExcludeAll.Visibility = ViewStates.Visible;
            }

        }
    }
}
