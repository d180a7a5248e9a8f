/*
 * Lets the user pick, clear or create the expense report attached to the current record, through a
 * chain of dialogs. ShowReportChoices builds an option list of two fixed entries followed by every
 * ongoing report, then each answer is handled in a callback: clearing resets the record, field
 * value and text box, creating asks for a name and then whether the expense has a business
 * purpose, and choosing an existing report may ask first when that report awaits approval. Every
 * path that attaches a report ends in SetExpenseReport with the same text box and field
 * definition.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using System.Timers;
using com.torrolix.mobile.core;
using Java.Lang;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Webkit;
using com.torrolix.mobile.core.jint;
using Android.Content.Res;
using Android.Media;
using Android.Database;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Provider;
using ZXing;
using Android.Support.V4.App;

namespace com.torrolix.mobile.droid
{
    public partial class ReceiptActivity : BaseAppcompatActivity, IJintScriptCallback
    {
        /// <summary>
        /// til is the text field that shows the chosen report and def is the custom field whose
        /// stored value changes with it.
        /// </summary>
        void ShowReportChoices(TextInputLayout til, CustomFieldDefinition def)
        {
	    	IList<ExpenseReport> ongoingExpenseReports = CoreFacade.Instance.GetOngoingExpenseReports();
	    	int currentReportIndex = SearchExpenseReport(ongoingExpenseReports, _record.ExpenseReportId);
	
	    	// Two extra slots hold the fixed options, so report i sits at index i + 2; with three
	    	// ongoing reports the array has five entries.
	    	string[] ongoingReportNames = new string[ongoingExpenseReports.Count + 2];
	    	ongoingReportNames[0] = StringResourceAccessor.GetString("NO_EXPENSE_REPORT");
	    	ongoingReportNames[1] = StringResourceAccessor.GetString("NEW_EXPENSE_REPORT");
	    	for (int i = 0; i < ongoingExpenseReports.Count; i++)
	    	{
	    		string reportName = ongoingExpenseReports[i].Name;
                ongoingReportNames[i + 2] = reportName;

                // Only personal reports that IsDeviatingReport flags get the deviating business
                // purpose note appended to their displayed name.
                if (ongoingExpenseReports[i].IsPersonal && (IsDeviatingReport(ongoingExpenseReports[i])))
	    		{
                    ongoingReportNames[i + 2] += " (" + StringResourceAccessor.GetString("NOTE_DEVIATING_BUSINESS_PURPOSE") + ")";
	    		}
	    	}

	    	// The preselected option is the current report's position shifted by the same two
	    	// fixed entries.
	    	new DialogHelper(SupportFragmentManager, this).AskForOption(StringResourceAccessor.GetString("CHOOSE_EXPENSE_REPORT"),
                    ongoingReportNames, currentReportIndex + 2, (result) =>
                    {

                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            // Option 0 clears the report; when none is set there is nothing to
                            // undo, so the record is not marked dirty.
                            if (result.Selected == 0)
                            {
                                if (_expenseReport != null)
                                {
                                    _expenseReport = null;
                                    _record.ExpenseReportId = null;
                                    CoreFacade.Instance.SetValue(def, null);
                                    til.EditText.Text = "";
                                    SetDirty();
                                }
                            }
                            else if (result.Selected == 1)
                            {
                                // The proposed name is the prefix plus first and last name; a
                                // missing person or empty name part becomes an empty string,
                                // leaving extra spaces rather than failing.
                                string name = string.Format("{0} {1} {2}", StringResourceAccessor.GetString("EXPENSE_REPORT_PREFIX"),
                                        CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.FirstName) ? CoreFacade.Instance.Person.FirstName : string.Empty,
                                        CoreFacade.Instance.Person != null && !string.IsNullOrEmpty(CoreFacade.Instance.Person.LastName) ? CoreFacade.Instance.Person.LastName : string.Empty);

                                new DialogHelper(SupportFragmentManager, this)
                                    .EditValue(StringResourceAccessor.GetString("NEW_EXPENSE_REPORT"), name, false, false, false, StringResourceAccessor.GetString("NAME"),
                                    (DialogHelper.EditResult resultEdit) =>
                                    {
                                        string resultValue = resultEdit.Result == DialogHelper.DialogResult.OK ? resultEdit.Value1 : null;
                                        // Cancelling or confirming an empty name stops here
                                        // without creating a report.
                                        if (resultValue == null || resultValue.Length == 0) return;

                                        DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                                        dlg.AskForConfirmation(StringResourceAccessor.GetString("NEW_EXPENSE_REPORT"), StringResourceAccessor.GetString("PERSONAL_EXPENSE_BUSINESS_PURPOSE"), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"), (resultInner) =>
                                        {
                                        if (resultInner.Result == DialogHelper.DialogResult.CANCEL)
                                            return;

                                            // Yes (OK) files the report under the person's default
                                            // organization, or null if none is marked default; any
                                            // other non-cancel answer uses this activity's
                                            // _organizationId.
                                            ExpenseReport newReport = CoreFacade.Instance.CreateExpenseReport(resultValue, resultInner.Result == DialogHelper.DialogResult.OK ? CoreFacade.Instance.Person.Organizations.Find(o => o.IsDefault)?.Id : _organizationId);
                                            // A null result from the core means nothing is
                                            // attached and the field is left unchanged.
                                            if (newReport != null)
                                            {
                                                SetExpenseReport(newReport, til, def);
                                            }
                                        });
                                    }); /* Intentionally left validator empty */
                            }
                            else if (currentReportIndex == -1 || result.Selected != currentReportIndex + 2)
                            {
                                // Reached only for a real report that differs from the current
                                // one, so reselecting the current report does nothing. The index
                                // is shifted back by 2, so option 4 maps to
                                // ongoingExpenseReports[2].
                                ExpenseReport report = ongoingExpenseReports[result.Selected - 2];

                                // Moving to a non-personal report in approval status needs
                                // confirmation first; the report is attached unless the dialog
                                // returns CANCEL.
                                if (report.Status == StatusType.APPROVAL && !report.IsPersonal)
                                {
                                    DialogHelper dlg = new DialogHelper(SupportFragmentManager, this);
                                    dlg.AskForConfirmation(StringResourceAccessor.GetString("NOTE"), string.Format(StringResourceAccessor.GetString("EXPENSE_REPORT_ESCALATE"), report.Name), StringResourceAccessor.GetString("YES"), StringResourceAccessor.GetString("NO"),
                                    (resultInner) =>
                                    {
                                    if (resultInner.Result != DialogHelper.DialogResult.CANCEL)
                                        {
                                            SetExpenseReport(report, til, def);
                                        }
                                    });
                                }
                                else
                                {
                                    SetExpenseReport(report, til, def);
                                }
                            }
                        }
                    });
        }
    }
}
