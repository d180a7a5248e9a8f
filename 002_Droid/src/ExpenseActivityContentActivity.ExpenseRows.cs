/*
 * Builds the included and excluded expense tables on the expense report screen from the current
 * expense report transaction, and manages the e-mail recipient rows and report deletion. Each
 * populate method clears its table and inflates the ExpenseIncluded layout for each expense that
 * has a Verification. It fills in amount, description, date, icons and status, and wires handlers
 * through SetDispatcher. It stores an ExpenseHolder in the Tag objects so the handlers can find
 * the expense. Recipient rows are linked to entries in _recipients by a shared UniqueID kept in
 * each child view's Tag, and the e-mail handlers use that id to update both the text and the
 * Recipient. Report deletion asks for confirmation, deletes asynchronously and, on success, closes
 * the transaction and finishes the activity with a changed flag.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Support.V4.App;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Webkit;
using Android.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using com.torrolix.mobile.resources;
using AlertDialog = Android.App.AlertDialog;
using Color = Android.Graphics.Color;
using Uri = Android.Net.Uri;

namespace com.torrolix.mobile.droid
{
    public partial class ExpenseActivityContentActivity : BaseAppcompatActivity,
        View.IOnClickListener,
        IJintScriptCallback,
        AdapterView.IOnItemClickListener,
        View.IOnTouchListener
    {
        /// <summary>
        /// Rebuilds the included-expenses table from CoreFacade's
        /// ExpenseReportTransaction.IncludedExpenses and returns at once when the table view is
        /// absent. Each expense with a Verification becomes one TableRow. Approved expenses give a
        /// disabled, light-grey row with no click or exclude handler. For IsFtg reports the radio
        /// button is hidden, and the category icon, approval text, amount and description get a 5dp
        /// left margin.
        /// </summary>
        protected void PopulateIncludedExpensesViewData()
        {
            if (_includedExpensesTableLayout == null)
            {
                return;
            }

            // Clearing first means a repeated call replaces the rows instead of appending a second
            // copy of them.
            _includedExpensesTableLayout.RemoveAllViews();

            // Despite its name, this is false until the first row has been built and true
            // afterwards, so a divider goes before every row except the first. For example, three
            // expenses with a Verification give row, divider, row, divider, row.
            bool firstRow = false;

            // Read once before the loop and used to decide whether an empty CategoryId counts as a
            // missing category.
            bool usesExpenseCategories = pk.UsesExpenseCategories;

            for (int i = 0; i < CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.Size(); i++)
            {
                // Stays empty unless the receipt's card transaction is marked private. It then
                // becomes " (" plus the localized PRIVATE text plus ")" and is appended to the
                // amount.
                string privateLabel = "";
                ExpenseRecord expense = CoreFacade.Instance.ExpenseReportTransaction.IncludedExpenses.Get(i);
                // Expenses without a Verification are skipped entirely: they get no row and no
                // divider, and they do not flip firstRow.
                if (expense.Verification != null)
                {
                    if (expense.ReceiptVerification != null && expense.ReceiptVerification.CardTransaction != null)
                    {
                        privateLabel = expense.ReceiptVerification.CardTransaction.IsPrivate ? " (" + StringResourceAccessor.GetString("PRIVATE") + ")" : "";
                    }

                    // A category only counts as missing when categories are in use. In that case a
                    // null or empty CategoryId makes the amount show the red CATEGORY_MISSING text
                    // instead of the edited and private suffixes.
                    bool missingCategory = (usesExpenseCategories && string.IsNullOrEmpty(expense.CategoryId)) ? true : false;
                    // Expenses still held in memory get " *" after the amount, for example "120.00
                    // *".
                    string edited = expense.InMemory ? " *" : "";

                    if (firstRow)
                    {
                        // The divider colour contrasts with the theme: light grey in dark mode,
                        // dark grey otherwise.
                        AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.light_grey : Resource.Color.dark_grey, _includedExpensesTableLayout);
                    }
                    else
                    {
                        firstRow = true;
                    }

                    // The same holder is later placed on the row view's Tag, the radio button's
                    // Tag and the TableRow's Tag, so any of those views leads back to the expense.
                    ExpenseHolder expenseHolder = new ExpenseHolder()
                    {
                        Expense = expense,
                    };

                    TableRow tableRow = new TableRow(this);
                    tableRow.LayoutParameters = _lpTableLayoutFullWidth;
                    // Inflated without a parent. Its layout parameters are assigned just before it
                    // is added to the TableRow.
                    View inflatedView = LayoutInflater.Inflate(Resource.Layout.ExpenseIncluded, null);
                    // An approved expense disables the row. This Enabled value then decides the
                    // long-click setup, the grey background, the radio handler and the row click
                    // handler below.
                    inflatedView.Enabled = expense.IsApproved ? false : true;
                    if (inflatedView.Enabled == true)
                    {
                        inflatedView.LongClickable = true;
                        inflatedView.LongClick += (object sender, View.LongClickEventArgs e) =>
                        {
                            Utilities.WriteLine("LongClick");
                        };
                    }
                    else
                    {
                        // Disabled (approved) rows get a light grey background to set them apart
                        // from editable ones.
                        inflatedView.SetBackgroundColor(this.ApplicationContext.Resources.GetColor(Resource.Color.light_grey));
                    }
                    ImageView imgvStoreLogo = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_storelogo);
                    if (expense.ReceiptVerification != null && !string.IsNullOrEmpty(expense.ReceiptVerification.StoreIconUrl))
                    {
                        // The store logo is only loaded when the receipt verification has a
                        // non-empty StoreIconUrl. Otherwise the image view keeps whatever the
                        // layout defines.
                        Helpers.BeginDownloadingImageAsync(expense.ReceiptVerification.StoreIconUrl, imgvStoreLogo);
                    }
                    RadioButton ctrl = inflatedView.FindViewById<RadioButton>(Resource.Id.i_expincluded_radio);
                    // Every row in this table is an included expense, so its radio is always shown
                    // checked.
                    ctrl.Checked = true;
                    ctrl.Focusable = false;

                    // Every branch calls SetDispatcher on the radio, even with a null handler,
                    // because the code at the end of the loop reads ctrl.Tag as a Tag and assigns
                    // to it. Only rows that are enabled, and only in reports that are not IsFtg,
                    // get HandleExcludeExpense.
                    if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        ctrl.Visibility = ViewStates.Gone;
                        SetDispatcher(ctrl, expense.Identifier, null, false);
                    }
                    else if (inflatedView.Enabled == true)
                    {
                        SetDispatcher(ctrl, expense.Identifier, HandleExcludeExpense, false);
                    }
                    else
                    {
                        SetDispatcher(ctrl, expense.Identifier, null, false);
                    }
                    // The radio is tinted with the accent colour only on API level 23 and above.
                    // If the colour string cannot be parsed, or tinting fails in any way, the
                    // empty catch leaves the default tint.
                    if ((int)Build.VERSION.SdkInt >= 23)
                    {
                        if (pk != null && pk.AccentColor != null)
                        {
                            try
                            {
                                ctrl.ButtonDrawable.SetColorFilter(Color.ParseColor(pk.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                            }
                            catch
                            {
                            }
                        }
                    }

                    ImageView imgvCategoryIcon = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_categorylogo);
                    // The cast must match the icon's parent type in the ExpenseIncluded layout
                    // (FrameLayout here), or it throws InvalidCastException. Only the left margin
                    // changes, to 5dp; the top, right and bottom margins are copied back
                    // unchanged.
                    if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        ((FrameLayout.LayoutParams)imgvCategoryIcon.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5, this), ((FrameLayout.LayoutParams)imgvCategoryIcon.LayoutParameters).TopMargin, ((FrameLayout.LayoutParams)imgvCategoryIcon.LayoutParameters).RightMargin, ((FrameLayout.LayoutParams)imgvCategoryIcon.LayoutParameters).BottomMargin);
                    }

                    ProgressBar progressBarCat = inflatedView.FindViewById<ProgressBar>(Resource.Id.i_expincluded_categoryprogress);
                    // When a category is found, its icon is downloaded at 60x60 with the progress
                    // bar, using the inverted icon URL in dark mode. When there is no category,
                    // both the icon and the progress bar are hidden with Gone, so they take no
                    // space.
                    ExpenseCategory ec = expense.GetExpenseCategory(pk);
                    if (ec != null)
                    {
                        Helpers.BeginDownloadingImageAsync((Helpers.IsDarkMode() ? ec.InvertedIconUrl : ec.IconUrl), imgvCategoryIcon, true, progressBarCat, (TextView)null, 60, 60, (Android.Graphics.Bitmap)null, (ImageView)null, false);
                    }
                    else
                    {
                        imgvCategoryIcon.Visibility = ViewStates.Gone;
                        progressBarCat.Visibility = ViewStates.Gone;
                    }

                    // Only enabled rows open the expense through HandleClickExpense. The
                    // null-handler branch still runs SetDispatcher, because the Tag cast on the
                    // following statement relies on it.
                    if (inflatedView.Enabled == true)
                    {
                        SetDispatcher(inflatedView, expense.Identifier, HandleClickExpense, true);
                    }
                    else
                    {
                        SetDispatcher(inflatedView, expense.Identifier, null, true);
                    }
                    (inflatedView.Tag as Tag).ExpenseHolder = expenseHolder;

                    TextView txtApproval = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_reject);
                    // This order decides which text wins. A rejected expense with a non-empty
                    // ApprovalComment shows that comment in red. Failing that, if the report has
                    // any rejected records, the row shows REPORT_STATUS_APPROVAL in the default
                    // colour. Otherwise the view keeps its layout visibility.
                    if (expense.IsRejected && expense.ApprovalComment != null && expense.ApprovalComment.Length > 0)
                    {
                        txtApproval.Visibility = ViewStates.Visible;
                        txtApproval.SetTextColor(Color.Red);
                        txtApproval.SetText(expense.ApprovalComment, TextView.BufferType.Normal);
                    }
                    else if (CoreFacade.Instance.ExpenseReportTransaction.Report.HasRejectedExpenseRecords)
                    {
                        txtApproval.Visibility = ViewStates.Visible;
                        txtApproval.SetText(StringResourceAccessor.GetString("REPORT_STATUS_APPROVAL"), TextView.BufferType.Normal);
                    }

                    if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        ((LinearLayout.LayoutParams)txtApproval.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5, this), ((LinearLayout.LayoutParams)txtApproval.LayoutParameters).TopMargin, ((LinearLayout.LayoutParams)txtApproval.LayoutParameters).RightMargin, ((LinearLayout.LayoutParams)txtApproval.LayoutParameters).BottomMargin);
                    }

                    TextView txtAmount = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_amount);
                    if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        ((RelativeLayout.LayoutParams)txtAmount.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5, this), ((RelativeLayout.LayoutParams)txtAmount.LayoutParameters).TopMargin, ((RelativeLayout.LayoutParams)txtAmount.LayoutParameters).RightMargin, ((RelativeLayout.LayoutParams)txtAmount.LayoutParameters).BottomMargin);
                    }

                    // Without a missing category the amount reads, for example, "120.00 *
                    // (Private)". With a missing category it reads "120.00  " plus the
                    // CATEGORY_MISSING text in red, and any edited or private marker is dropped.
                    if (!missingCategory)
                    {
                        txtAmount.SetText(expense.Verification.AmountFormatted + edited + privateLabel, TextView.BufferType.Normal);
                    }
                    else
                    {
                        txtAmount.SetText(expense.Verification.AmountFormatted + "  " + StringResourceAccessor.GetString("CATEGORY_MISSING"), TextView.BufferType.Normal);
                        txtAmount.SetTextColor(Color.Red);
                    }

                    TextView txtDescription = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_description);
                    if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        ((LinearLayout.LayoutParams)txtDescription.LayoutParameters).SetMargins((int)ScreenMetrics.DpToPixels(5, this), ((LinearLayout.LayoutParams)txtDescription.LayoutParameters).TopMargin, ((LinearLayout.LayoutParams)txtDescription.LayoutParameters).RightMargin, ((LinearLayout.LayoutParams)txtDescription.LayoutParameters).BottomMargin);
                    }

                    // For IsFtg reports, an expense that is not marked completed gets the
                    // EXPENSE_IS_NOT_MARKED_COMPLETED text in parentheses after its description,
                    // in red.
                    if (!CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
                    {
                        txtDescription.SetText(Helpers.FormatDescription(expense), TextView.BufferType.Normal);
                    }
                    else
                    {
                        if (expense.IsMarkedCompleted())
                        {
                            txtDescription.SetText(Helpers.FormatDescription(expense), TextView.BufferType.Normal);
                        }
                        else
                        {
                            txtDescription.SetText(Helpers.FormatDescription(expense) + " (" + StringResourceAccessor.GetString("EXPENSE_IS_NOT_MARKED_COMPLETED") + ")", TextView.BufferType.Normal);
                            txtDescription.SetTextColor(Color.Red);
                        }
                    }

                    // Validation errors override the description. Each validateReport entry whose
                    // Id matches this expense replaces the text with its ErrorText in red, so when
                    // several match, the last one in the list is shown.
                    if (HasErrorMessage)
                    {
                        foreach (var current2 in validateReport)
                        {
                            if (expense.Id == current2.Id)
                            {
                                txtDescription.SetText(current2.ErrorText, TextView.BufferType.Normal);
                                txtDescription.SetTextColor(Color.Red);
                            }
                        }
                    }

                    // The variable is reused for the date view. From here on it no longer refers
                    // to the description.
                    txtDescription = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_date);

                    // This text is built from DateTime.MinValue and stays in place when the
                    // verification has no date. The preferences argument is null when there is no
                    // Person.
                    string text4 = Helpers.FormatDateTime(DateTime.MinValue, CoreFacade.Instance.Person?.Preferences);
                    if (expense.Verification.Date != null)
                    {
                        if (expense.Verification.Date != null)
                        {
                            // Car specification entries use the short date-time format from
                            // core.Utilities instead of the person's preferences.
                            if (expense.VerificationType != VerificationType.CAR_SPECIFICATION)
                            {
                                text4 = Helpers.FormatDateTime((expense.Verification.Date == null) ? DateTime.MinValue : expense.Verification.Date.Value, CoreFacade.Instance.Person?.Preferences);
                            }
                            else
                            {
                                text4 = expense.Verification.Date.Value.ToString(core.Utilities.GetShortFormatDateTime());
                            }
                        }
                    }
                    txtDescription.SetText(text4, TextView.BufferType.Normal);

                    // The variable is reused to hide the "new" marker image, which is always Gone
                    // in this table.
                    imgvStoreLogo = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_new);
                    imgvStoreLogo.Visibility = ViewStates.Gone;

                    ImageView imgvStatus = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_status);
                    // The status icon follows this order: in-memory gives the edited icon,
                    // approved gives the complete icon, changed gives the edited icon, and
                    // anything else is Invisible. Invisible, unlike Gone, keeps the icon's space
                    // so the row layout stays aligned.
                    var visibility = ViewStates.Visible;
                    if (expense.InMemory)
                    {
                        imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edited));
                    }
                    else if (expense.Status == StatusType.APPROVED)
                    {
                        imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_complete));
                    }
                    else if (expense.IsChanged)
                    {
                        imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edited));
                    }
                    else
                    {
                        visibility = ViewStates.Invisible;
                    }

                    imgvStatus.Visibility = visibility;

                    // The radio's Tag gets the holder and the row's root view, so the exclude
                    // handler can reach both the expense and the row it sits in.
                    Tag tag = ctrl.Tag as Tag;
                    tag.ExpenseHolder = expenseHolder;
                    tag.RootView = inflatedView;
                    // The inner view uses _lpTableRowFullWidth, while the TableRow itself was
                    // given _lpTableLayoutFullWidth when it was created.
                    inflatedView.LayoutParameters = _lpTableRowFullWidth;
                    tableRow.AddView(inflatedView);
                    tableRow.Tag = expenseHolder;
                    _includedExpensesTableLayout.AddView(tableRow);
                }

            }
        }

        /// <summary>
        /// Rebuilds the excluded-expenses table from ExcludedExpenses. It does nothing at all for
        /// IsFtg reports or when the table view is absent. In read-only mode the table is cleared
        /// and left empty. Excluded rows use the same ExpenseIncluded layout with an unchecked
        /// radio. Fuel benefit entries whose period is not completed get a disabled grey radio and
        /// a red notice, so they cannot be included.
        /// </summary>
        protected void PopulateExcludedExpensesViewData()
        {
            if (CoreFacade.Instance.ExpenseReportTransaction.Report.IsFtg)
            {
                return;
            }
            if (_excludedExpensesTableLayout == null)
            {
                return;
            }
            if (_excludedExpensesTableLayout != null)
            {
                _excludedExpensesTableLayout.RemoveAllViews();
            }

            // The table has already been cleared, so in read-only mode the excluded section ends
            // up with no rows.
            if (!_readonly)
            {
                bool firstRow = false;

                bool usesExpenseCategories = pk.UsesExpenseCategories;

                for (int i = 0; i < CoreFacade.Instance.ExpenseReportTransaction.ExcludedExpenses.Size(); i++)
                {
                    ExpenseRecord expense = CoreFacade.Instance.ExpenseReportTransaction.ExcludedExpenses.Get(i);
                    if (expense.Verification != null)
                    {
                        // Same rule as in the included table. Excluded rows never show the private
                        // label.
                        bool missingCategory = (usesExpenseCategories && string.IsNullOrEmpty(expense.CategoryId)) ? true : false;
                        string edited = expense.InMemory ? " *" : "";

                        if (firstRow)
                        {
                            AddDivider(1, Helpers.IsDarkMode() ? Resource.Color.light_grey : Resource.Color.dark_grey, _excludedExpensesTableLayout);
                        }
                        else
                        {
                            firstRow = true;
                        }

                        // A fuel benefits verification whose period is not completed is flagged
                        // for this row and stored in _exlcudedExpenseRecord. When several qualify,
                        // the field ends up holding the last one in list order.
                        bool bNotCompletedPeriod = false;
                        if ((expense.VerificationType == VerificationType.FUEL_BENEFITS) && (expense.FuelBenefitsSpecificationVerification.IsNotCompletedPeriod))
                        {
                            bNotCompletedPeriod = true;
                            _exlcudedExpenseRecord = expense;
                        }

                        ExpenseHolder expenseHolder = new ExpenseHolder()
                        {
                            Expense = expense,
                        };

                        TableRow tableRow = new TableRow(this);
                        tableRow.LayoutParameters = _lpTableLayoutFullWidth;
                        // Unlike included rows there is no approval check here, so every excluded
                        // row opens through HandleClickExpense and keeps the default background.
                        View inflatedView = LayoutInflater.Inflate(Resource.Layout.ExpenseIncluded, null);
                        ImageView imgvCategoryIcon = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_categorylogo);
                        ProgressBar progressBarCat = inflatedView.FindViewById<ProgressBar>(Resource.Id.i_expincluded_categoryprogress);
                        ImageView imgvStoreLogo = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_storelogo);
                        if (expense.ReceiptVerification != null && !string.IsNullOrEmpty(expense.ReceiptVerification.StoreIconUrl))
                        {
                            Helpers.BeginDownloadingImageAsync(expense.ReceiptVerification.StoreIconUrl, imgvStoreLogo);
                        }
                        ExpenseCategory ec = expense.GetExpenseCategory(pk);
                        if (ec != null)
                        {
                            Helpers.BeginDownloadingImageAsync((Helpers.IsDarkMode() ? ec.InvertedIconUrl : ec.IconUrl), imgvCategoryIcon, true, progressBarCat, (TextView)null, 60, 60, (Android.Graphics.Bitmap)null, (ImageView)null, false);
                        }
                        else
                        {
                            imgvCategoryIcon.Visibility = ViewStates.Gone;
                            progressBarCat.Visibility = ViewStates.Gone;
                        }

                        SetDispatcher(inflatedView, expense.Identifier, HandleClickExpense, true);
                        (inflatedView.Tag as Tag).ExpenseHolder = expenseHolder;

                        TextView txtApproval = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_reject);
                        // The not-completed-period notice reuses the approval text view, shown in
                        // red.
                        if (bNotCompletedPeriod)
                        {
                            txtApproval.Visibility = ViewStates.Visible;
                            txtApproval.SetTextColor(Color.Red);
                            txtApproval.SetText(StringResourceAccessor.GetString("NOT_COMPLETED_PERIOD"), TextView.BufferType.Normal);
                        }

                        TextView txtAmount = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_amount);
                        if (!missingCategory)
                        {
                            txtAmount.SetText(expense.Verification.AmountFormatted + edited, TextView.BufferType.Normal);
                        }
                        else
                        {
                            txtAmount.SetText(expense.Verification.AmountFormatted + "  " + StringResourceAccessor.GetString("CATEGORY_MISSING"), TextView.BufferType.Normal);
                            txtAmount.SetTextColor(Color.Red);
                        }

                        TextView txtDescription = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_description);
                        // Excluded rows show the plain description: there is no IsFtg completion
                        // suffix and no validation error override.
                        txtDescription.SetText(Helpers.FormatDescription(expense), TextView.BufferType.Normal);

                        txtDescription = inflatedView.FindViewById<TextView>(Resource.Id.i_expincluded_date);

                        // The date is formatted exactly as for included rows: MinValue when there
                        // is no date, the short core format for car specifications, and the
                        // person's preferences otherwise.
                        string text6 = Helpers.FormatDateTime(DateTime.MinValue, CoreFacade.Instance.Person?.Preferences);
                        if (expense.Verification.Date != null)
                        {
                            if (expense.Verification.Date != null)
                            {
                                if (expense.VerificationType != VerificationType.CAR_SPECIFICATION)
                                {
                                    text6 = Helpers.FormatDateTime((expense.Verification.Date == null) ? DateTime.MinValue : expense.Verification.Date.Value, CoreFacade.Instance.Person?.Preferences);
                                }
                                else
                                {
                                    text6 = expense.Verification.Date.Value.ToString(core.Utilities.GetShortFormatDateTime());
                                }
                            }
                        }
                        txtDescription.SetText(text6, TextView.BufferType.Normal);

                        RadioButton ctrl = inflatedView.FindViewById<RadioButton>(Resource.Id.i_expincluded_radio);
                        // An unchecked radio marks the expense as excluded.
                        ctrl.Checked = false;
                        ctrl.Focusable = false;
                        if ((int)Build.VERSION.SdkInt >= 23)
                        {
                            if (pk != null && pk.AccentColor != null)
                            {
                                try
                                {
                                    // Rows with a not-completed period are tinted grey, matching
                                    // their disabled radio; all others get the accent colour.
                                    // Parse or tint failures are ignored, as in the included
                                    // table.
                                    if (bNotCompletedPeriod)
                                    {
                                        ctrl.ButtonDrawable.SetColorFilter(Color.Gray, Android.Graphics.PorterDuff.Mode.SrcIn);
                                    }
                                    else
                                    {
                                        ctrl.ButtonDrawable.SetColorFilter(Color.ParseColor(pk.AccentColor), Android.Graphics.PorterDuff.Mode.SrcIn);
                                    }

                                }
                                catch
                                {
                                }
                            }
                        }

                        // Rows with a not-completed period get no handler, and their radio is made
                        // non-clickable and disabled. All other radios dispatch to
                        // OnClickListener. SetDispatcher runs in both branches because the code
                        // below reads and assigns ctrl.Tag.
                        if (bNotCompletedPeriod)
                        {
                            SetDispatcher(ctrl, expense.Identifier, null, false);
                            ctrl.Clickable = false;
                            ctrl.Enabled = false;
                        }
                        else
                        {
                            SetDispatcher(ctrl, expense.Identifier, OnClickListener, false);
                        }

                        imgvStoreLogo = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_new);
                        imgvStoreLogo.Visibility = ViewStates.Gone;

                        ImageView imgvStatus = inflatedView.FindViewById<ImageView>(Resource.Id.i_expincluded_status);
                        var visibility = ViewStates.Visible;
                        if (expense.InMemory)
                        {
                            imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edited));
                        }
                        else if (expense.Status == StatusType.APPROVED)
                        {
                            imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_complete));
                        }
                        else if (expense.IsChanged)
                        {
                            imgvStatus.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.ic_edited));
                        }
                        else
                        {
                            visibility = ViewStates.Invisible;
                        }

                        imgvStatus.Visibility = visibility;

                        // As in the included table, the radio's Tag carries the holder and root
                        // view so its handler can find the expense and the row.
                        Tag tag = ctrl.Tag as Tag;
                        tag.ExpenseHolder = expenseHolder;
                        tag.RootView = inflatedView;
                        inflatedView.LayoutParameters = _lpTableRowFullWidth;
                        tableRow.AddView(inflatedView);
                        tableRow.Tag = expenseHolder;
                        _excludedExpensesTableLayout.AddView(tableRow);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one empty recipient row and its Recipient entry, then marks the screen dirty.
        /// Identifiers come from a post-increment: if _unique_recipient_id is 3, the new recipient
        /// gets 3 and the counter becomes 4. The same id is written into the Tags of the add,
        /// remove and address views so that their handlers can find this recipient.
        /// </summary>
        protected void AddRecipient()
        {
            Recipient myRecipient = new Recipient();
            myRecipient.Identifier = _unique_recipient_id++;
            _recipients.Add(myRecipient);

            TableRow tablerow = new TableRow(this);

            View inflatedView = LayoutInflater.Inflate(Resource.Layout.ExpenseMailaddress, null);

            // The inflated view's own Tag points at its TableRow. Code that holds the inflated
            // view can use it to reach the row inside _recipientsTableLayout.
            Tag tag = new Tag();
            tag.RootView = tablerow;
            inflatedView.Tag = tag;

            ImageView img = inflatedView.FindViewById<ImageView>(Resource.Id.i_expmail_add);
            SetDispatcher(img, Resource.Id.i_expmail_add, HandleAddEmail, false);

            // Relies on SetDispatcher having attached a Tag to the image. RootView here is the
            // inflated view, not the TableRow, so SetRecipientEmail can look up the address text
            // view from it.
            tag = (img.Tag as Tag);
            tag.RootView = inflatedView;
            tag.UniqueID = myRecipient.Identifier;

            img = inflatedView.FindViewById<ImageView>(Resource.Id.i_expmail_remove);
            SetDispatcher(img, Resource.Id.i_expmail_remove, HandleDeleteRecipient, false);
            tag = (img.Tag as Tag);
            tag.RootView = inflatedView;
            tag.UniqueID = myRecipient.Identifier;

            TextView textview = inflatedView.FindViewById<TextView>(Resource.Id.i_expmail_address);
            textview.SetHint(StringResourceAccessor.GetString("EMAIL"));
            SetDispatcher(textview, Resource.Id.i_expmail_address, HandleEditEmail, false);
            tag = (textview.Tag as Tag);
            tag.RootView = inflatedView;
            tag.UniqueID = myRecipient.Identifier;

            // Each recipient row is full width and 60dp tall, converted to pixels for the current
            // screen density.
            tablerow.AddView(inflatedView, new TableRow.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)ScreenMetrics.DpToPixels(60, this)));

            _recipientsTableLayout.AddView(tablerow);
            SetDirty(true);

        }

        /// <summary>
        /// Keeps the tapped view's Tag, with its RootView and UniqueID, in _currentTag across the
        /// contact picker started with request code 8.
        /// </summary>
        private void HandleAddEmail(View view)
        {
            _currentTag = view.Tag as Tag;

            Intent intent = new Intent(Intent.ActionPick, ContactsContract.Contacts.ContentUri);
            // When an activity that picks e-mail addresses is available, the pick is narrowed to
            // the contacts e-mail data type. Otherwise the plain contacts list is used.
            if (Helpers.HasEmailActivity(this))
            {
                intent.SetType("vnd.android.cursor.dir/email_v2");
            }
            try
            {
                this.StartActivityForResult(intent, 8);
            }
            catch (global::System.Exception ex)
            {
                Helpers.Alert alert = new Helpers.Alert(string.Format("Exception: {0}", ex.Message), StringResourceAccessor.GetString("WARNING"), this, null);
            }
        }

        /// <summary>
        /// Opens an edit dialog prefilled with the recipient's current e-mail, found by the Tag's
        /// UniqueID. Only an OK result writes the new value, through SetRecipientEmail. A missing
        /// Tag or an unknown id does nothing.
        /// </summary>
        private void HandleEditEmail(View view)
        {
            Tag tag = view.Tag as Tag;
            if (tag != null)
            {
                Recipient r = _recipients.Find(r => r.Identifier == tag.UniqueID);
                if (r != null)
                {
                    string email = r.EMail;
                    DialogHelper dialog = new DialogHelper(this.SupportFragmentManager, this);
                    dialog.EditValue(StringResourceAccessor.GetString("EMAIL"), email, false, false, false, "", delegate (DialogHelper.EditResult result)
                    {
                        if (result.Result == DialogHelper.DialogResult.OK)
                        {
                            SetRecipientEmail(tag, result.Value1);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before deleting the whole report. On OK it awaits
        /// DeleteExpenseReportAsync. On success it clears _isDirty, closes the transaction, returns
        /// Result.Ok with param_expensereport_changed set to true, and finishes. On failure it
        /// shows the SYNC_ERROR_MESSAGE_REPORT_UPDATED_REMOTE message and the activity stays open.
        /// </summary>
        private void HandleDeletionOfReport(View view)
        {
            _currentTag = view.Tag as Tag;

            DialogHelper dialog = new DialogHelper(this.SupportFragmentManager, this);

            dialog.AskForConfirmation(
                StringResourceAccessor.GetString("WARNING"), StringResourceAccessor.GetString("CONFIRM_REMOVE_EXPENSE_REPORT"),
                StringResourceAccessor.GetString("OK"), StringResourceAccessor.GetString("CANCEL"),
                async (result) =>
                {
                    if (result.Result == DialogHelper.DialogResult.OK)
                    {
                        if (await CoreFacade.Instance.ExpenseReportTransaction.DeleteExpenseReportAsync())
                        {
                            _isDirty = false;
                            CoreFacade.Instance.ExpenseReportTransaction.CloseTransaction();
                            Intent resultData = new Intent();
                            resultData.PutExtra("param_expensereport_changed", true);
                            this.SetResult(Result.Ok, resultData);
                            this.Finish();
                        }
                        else
                        {
                            DialogHelper dialog = new DialogHelper(this.SupportFragmentManager, this);
                            dialog.AskForConfirmation(StringResourceAccessor.GetString("INFORMATION"),
                            StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_UPDATED_REMOTE"),
                            StringResourceAccessor.GetString("OK"), delegate (DialogHelper.AskResult res)
                            {
                            });
                        }
                    }
                });
        }

        /// <summary>
        /// Updates both the visible address text, through tag.RootView, and the matching
        /// Recipient's EMail. If no recipient has the Tag's UniqueID, only the text changes.
        /// </summary>
        private void SetRecipientEmail(Tag tag, string email)
        {
            TextView textview = tag.RootView.FindViewById<TextView>(Resource.Id.i_expmail_address);
            textview.SetText(email, TextView.BufferType.Normal);
            Recipient r = _recipients.FirstOrDefault(r => r.Identifier == tag.UniqueID);
            if (r != null)
            {
                (r as Recipient).EMail = email;
            }
        }
    }
}
