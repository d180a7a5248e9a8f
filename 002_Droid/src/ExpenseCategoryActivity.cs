/*
 * Shows the expense categories of an organization's expense-management service as a grid grouped
 * by CategoryType, then sends the user on to the matching entry screen or returns the choice to
 * the caller. OnCreate reads the intent extras, picks the service, filters its categories and
 * groups them in _categoriesHashTable. CalculateAndDisplayCategoryGroups then derives the column
 * count and item width from the screen width and calls DisplayCategoryGroup once per group; that
 * method appends rows while advancing the shared _currentRow. Taps go from OnClick through
 * OnItemClick to HandleCategorySelected. OnActivityResult relays a child activity's result back to
 * this activity's caller and closes it.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using System;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Service = com.torrolix.mobile.core.BL.Service;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Runtime;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	/// <summary>
	/// Both click interfaces lead to HandleCategorySelected. The label is empty because OnCreate
	/// sets the action bar title from a string resource.
	/// </summary>
	[Activity(
		Label = "",
		Theme = "@style/SparaKvittot.Theme7.Back",
		ScreenOrientation = ScreenOrientation.SensorPortrait,
		Icon = "@drawable/icon")]
	public class ExpenseCategoryActivity : BaseAppcompatActivity, AdapterView.IOnItemClickListener, View.IOnClickListener
    {
		// Properties -----------------------------------------
		protected String _organization_id;
		/// <summary>
		/// Stays null when the organization or its expense service is missing, and the grid is then
		/// empty. Without a type filter this is the service's own list object, so the removals in
		/// OnCreate act on that list itself.
		/// </summary>
		protected List<ExpenseCategory> _categories;
		protected GridViewItemAdapter _adapter;
		protected GridLayout _gridView;
		protected Organization _organization;
		protected VerificationType _verificationTypeFilter;
		protected bool _returnAccountNumber;
		protected Service _service;
		/// <summary>
		/// Next free GridLayout row. It starts at 0 and DisplayCategoryGroup keeps advancing it
		/// across groups, so groups stack one below another.
		/// </summary>
		protected int _currentRow;
		/// <summary>
		/// These three are pixel values converted from dp in OnCreate, before any layout runs.
		/// </summary>
		protected int _spaceBetweenCategories;
		protected int _spaceAfterLabel;
		protected int _minSpaceForEachItem;
		protected bool _disableOrganizationChange = false;
		protected bool _disableExpenseReportChange = false;
		/// <summary>
		/// Forwarded only to ReceiptActivity, never to the mileage, fleet or allowance screens.
		/// </summary>
		protected string _transactionId = null;

		/// <summary>
		/// Maps a CategoryType to its list of categories. Hashtable enumeration order is not
		/// insertion order, so the order of groups on screen follows the table's own order.
		/// </summary>
		protected Hashtable _categoriesHashTable = new Hashtable();

		/// <summary>
		/// The finalizer only logs.
		/// </summary>
		~ExpenseCategoryActivity() 
		{
			Utilities.WriteLine("Killing ExpenseCategoryActivity");
		}

		// Life cycle -----------------------------------------
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.expense_categories_activity);

			SupportActionBar.Title = StringResourceAccessor.GetString("SELECT_EXPENSE_CATEGORY");

			_spaceBetweenCategories = (int)ScreenMetrics.DpToPixels(10, this);
			_spaceAfterLabel = (int)ScreenMetrics.DpToPixels(2, this);
			_minSpaceForEachItem = (int)ScreenMetrics.DpToPixels(5, this);

			_gridView = FindViewById<GridLayout>(Resource.Id.categoryGridview);
			_organization_id = Intent.GetStringExtra(PARAM_ORGANIZATION_ID);
			// A missing extra yields UNKNOWN, which means no type filter is applied.
			_verificationTypeFilter = (VerificationType)Intent.GetIntExtra("param_verification_type", (int)VerificationType.UNKNOWN);
			_returnAccountNumber = Intent.GetBooleanExtra("param_return_category", false);
			// May return null; in that case _service and _categories stay null.
			_organization = CoreFacade.Instance.GetOrganization(_organization_id);
			_disableOrganizationChange = Intent.GetBooleanExtra("param_disable_organization_change", false);
			_disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);
			_transactionId = Intent.GetStringExtra("param_transaction_id");

			var noStandardCategories = Intent.GetBooleanExtra("param_filter_std_categories", false);


			if (_organization != null && _organization.Services != null)
			{
				// Takes the first service whose class type is EXPENSE_MANAGEMENT_SERVICE, or null
				// if there is none.
				_service = _organization.Services.Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();

				// With a filter, ToList builds a new list, so later removals leave the service's
				// list untouched.
				if (_service != null && _verificationTypeFilter != VerificationType.UNKNOWN)
					_categories = _service.Categories.Where(c => c.Type == _verificationTypeFilter).ToList();
				else
				{
					if (_service != null)
						_categories = _service.Categories;
				}

				if (noStandardCategories && _categories != null)
				{
					// Walks backwards so that RemoveAt does not shift unvisited items. For
					// example, removing index 3 of 5 leaves indexes 0 to 2 still to be checked in
					// place.
					for (int i = _categories.Count - 1; i >= 0; i--)
					{
						if (_categories[i].Type == VerificationType.SUBSISTENCE_ALLOWANCE || _categories[i].Type == VerificationType.CAR_SPECIFICATION)
						{
							_categories.RemoveAt(i);
						}
					}
				}
			}

			// With exactly one category the grid is skipped and the category is chosen at once.
			// That either finishes this activity or starts a child whose result finishes it later.
			if (_categories != null && _categories.Count == 1)
			{
				// Go to categories
				ExpenseCategory category = _categories[0];
				HandleCategorySelected(new CategoryHolder() { Category = category });

				return;
			}

			// Create arrays for items
			if (_categories != null)
			{
				// Groups the categories by CategoryType. Each list is created together with its
				// first item, so no group is ever empty.
				foreach (ExpenseCategory cat in _categories)
				{
					List<ExpenseCategory> categoryList = null;
					if (_categoriesHashTable.ContainsKey(cat.CategoryType))
					{
						categoryList = (List<ExpenseCategory>)(_categoriesHashTable[cat.CategoryType]);
					}
					else
					{
						categoryList = new List<ExpenseCategory>();
						_categoriesHashTable.Add(cat.CategoryType, categoryList);
					}

					categoryList.Add(cat);
				}
			}
			
			SupportActionBar.SetHomeButtonEnabled(true);
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			CalculateAndDisplayCategoryGroups();
		}
		
		private void CalculateAndDisplayCategoryGroups() 
		{
			// Screen width in pixels, which is the budget for one row of items and their margins.
			Android.Views.Display display = WindowManager.DefaultDisplay;
			Android.Graphics.Point size = new Android.Graphics.Point();
			display.GetSize(size);
			int width = size.X;

			int widthPerItem = (int)ScreenMetrics.DpToPixels(100, this);
			// Example at density 3: a width of 920 px against 300 px per item gives 3 items and 20
			// px left over.
			int maxItemsInRow = (int)(width / widthPerItem);
			int widthMod = width % widthPerItem;

			// Do some magic to get space between items to space items among the whole width available.
            int itemsWithSpace = maxItemsInRow * 2;
            // In the example this gives 20 / 6 = 3 px, which is below the minimum of 15 px.
            int space = widthMod / (itemsWithSpace);
            // If the margins would be too small, one column is dropped and the leftover is
            // recomputed. In the example this gives 2 items, 920 - 600 = 320 px left over and 320
            // / 4 = 80 px per margin.
            if (space < _minSpaceForEachItem)
            {
                maxItemsInRow--;

                itemsWithSpace = maxItemsInRow * 2;
                widthMod = width - (maxItemsInRow * widthPerItem);

                space = widthMod / (itemsWithSpace);
            }
            int spaceWanted = (int)ScreenMetrics.DpToPixels(10, this);
            int spacesWidth = (itemsWithSpace) * spaceWanted;

            // Any space beyond 10 dp goes into wider items instead. In the example: 4 margins × 30
            // = 120, the remaining 200 is split as 100 per item, so items become 400 px, and 2 ×
            // 400 + 4 × 30 = 920.
            if (space > spaceWanted)
            {
                var rest = widthMod - spacesWidth;

                widthPerItem += (int)(rest / maxItemsInRow);
                space = spaceWanted;
            }

            // Calculate row count. Every labelgroup i.e. "Assets", "Loans" etc takes a row.
            int rowCount = 0;
            foreach (DictionaryEntry entry in _categoriesHashTable)
            {
                // Item rows per group are count divided by columns, rounded up. For example, 7
                // categories in 3 columns give 2 + 1 = 3 rows.
                rowCount += ((List<ExpenseCategory>)entry.Value).Count / maxItemsInRow;
                if (((List<ExpenseCategory>)entry.Value).Count % maxItemsInRow > 0)
                    rowCount++;
            }
            // Matches the extra rows that DisplayCategoryGroup uses for each group: header,
            // divider and spacer.
            rowCount += _categoriesHashTable.Count * 3; // Add 3 rows for each group, i.e label and line and space.

            // Must be set before DisplayCategoryGroup runs, because it reads ColumnCount for spans
            // and for wrapping items.
            _gridView.ColumnCount = maxItemsInRow;
            _gridView.RowCount = rowCount;

            // Add headers and categories to GUI.
            foreach (DictionaryEntry entry in _categoriesHashTable)
            {
                // Each call appends its group below the previous one through _currentRow.
                DisplayCategoryGroup(space, widthPerItem, (List<ExpenseCategory>)entry.Value);
            }
        }

		/// <summary>
		/// Appends one group starting at _currentRow. The header text comes from categories[0], so
		/// the list must not be empty.
		/// </summary>
		private void DisplayCategoryGroup(int space, int widthPerItem, List<ExpenseCategory> categories)
		{
			TextView header = new TextView(this);
			GridLayout.LayoutParams gparams = new GridLayout.LayoutParams();
			// Spans every column so the header sits on a row of its own.
			gparams.ColumnSpec = GridLayout.InvokeSpec(0, _gridView.ColumnCount);
			gparams.RowSpec = GridLayout.InvokeSpec(_currentRow);
			gparams.Height = LinearLayout.LayoutParams.WrapContent;
			gparams.Width = LinearLayout.LayoutParams.WrapContent;
			gparams.LeftMargin = space;
			gparams.TopMargin = space;
			header.LayoutParameters = gparams;
			header.Text = categories[0].CategoryName;
			header.SetTextColor(Application.TheApplication.ApplicationColor);

			_gridView.AddView(header);
			_currentRow++;

			View line = new View(this);
			gparams = new GridLayout.LayoutParams();
			gparams.Width = ViewGroup.LayoutParams.MatchParent;
			// A 1-pixel-high black divider that spans all columns.
			gparams.Height = 1;
			gparams.ColumnSpec = GridLayout.InvokeSpec(0, _gridView.ColumnCount);
			gparams.RowSpec = GridLayout.InvokeSpec(_currentRow);
			gparams.LeftMargin = space;
			gparams.RightMargin = space;
			gparams.BottomMargin = space;
			gparams.TopMargin = _spaceAfterLabel;
			line.LayoutParameters = gparams;
			line.SetBackgroundColor(Android.Graphics.Color.Black);

			_gridView.AddView(line);
			_currentRow++;

			LayoutInflater inflater = GetSystemService(Context.LayoutInflaterService) as LayoutInflater;
			View v;
			// n is the column index. When it reaches ColumnCount it wraps to 0 on the next row, so
			// with 3 columns and 5 items, items 0 to 2 fill row r and items 3 and 4 fill row r+1.
			for (int i = 0, n = 0; i < categories.Count; i++, n++)
			{
				ExpenseCategory cat = categories[i];

				if (n == _gridView.ColumnCount)
				{
					n = 0;
					_currentRow++;
				}

				gparams = new GridLayout.LayoutParams();
				gparams.Height = LinearLayout.LayoutParams.WrapContent;
				gparams.Width = widthPerItem;
				gparams.RightMargin = space;
				// This margin and the padding below are raw pixels, not converted from dp.
				gparams.TopMargin = 10;
				gparams.LeftMargin = space;
				gparams.SetGravity(GravityFlags.Center | GravityFlags.CenterVertical);
				gparams.ColumnSpec = GridLayout.InvokeSpec(n);
				gparams.RowSpec = GridLayout.InvokeSpec(_currentRow);

				v = inflater.Inflate(Resource.Layout.griditem_experience_category, null);
				// OnItemClick reads this holder back from the tapped view.
				v.Tag = new CategoryHolder() { Category = cat };

				ImageView icon = v.FindViewById<ImageView>(Resource.Id.categoryItemIcon);
				TextView itemHeader = v.FindViewById<TextView>(Resource.Id.categoryItemLabel);
				v.SetPadding(10, 10, 10, 10);

				// Dark mode uses the inverted icon. A null or empty URL falls back to the bundled
				// category icon; otherwise the image is downloaded into the ImageView
				// asynchronously.
				var categoryIconUrl = Helpers.IsDarkMode() ? cat.InvertedIconUrl : cat.IconUrl;
				if (string.IsNullOrEmpty(categoryIconUrl))
				{
					icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.categoryicon, 0, 0));
				}
				else
				{
					Helpers.BeginDownloadingImageAsync(categoryIconUrl, icon, true);
				}
		
				itemHeader.SetText(cat.Name, TextView.BufferType.Normal);

				v.LayoutParameters = gparams;
				v.SetOnClickListener(this);
				_gridView.AddView(v);
			}
			// Moves past the last item row, even when that row is only partly filled.
			_currentRow++;

			// Blank spacer row of _spaceBetweenCategories height that separates this group from
			// the next.
			Space spacing = new Space(this);
			gparams = new GridLayout.LayoutParams();
			gparams.ColumnSpec = GridLayout.InvokeSpec(0, _gridView.ColumnCount);
			gparams.RowSpec = GridLayout.InvokeSpec(_currentRow);
			gparams.Height = _spaceBetweenCategories;
			gparams.Width = ViewGroup.LayoutParams.MatchParent;
			gparams.LeftMargin = space;
			spacing.LayoutParameters = gparams;

			_gridView.AddView(spacing);
			_currentRow++;
		}
        

		
		// EVENTS -----------------------------------------
		public void OnClick(View v)
		{
			// Reuses the item-click path. The parent, position and id are not read there, only the
			// view's Tag.
			OnItemClick(null, v, 0, 0);
		}
		
		public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case global::Android.Resource.Id.Home:
                    // The action bar's up arrow behaves like the back button.
                    base.OnBackPressed();       
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

		public void OnItemClick(AdapterView parent, View view, int position, long id)
		{
            // A view without a CategoryHolder tag gives null, which HandleCategorySelected
            // ignores.
            var ch = view.Tag as CategoryHolder;
            HandleCategorySelected(ch);
		}

        private void HandleCategorySelected(CategoryHolder cat)
        {
            if (cat != null)
            {
                // Return mode sends back the category's account number, the service's tax account
                // number and the category id, then closes without opening any further screen.
                if (_returnAccountNumber)
                {
                    Intent intent = new Intent();
                    intent.PutExtra("param_account_number_selected", cat.Category.AccountingNumberId);
                    intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                    intent.PutExtra("param_category_id", cat.Category.Id);
                    SetResult(Result.Ok, intent);
                    Finish();
                }
                else
                {
                    // A category with neither an icon URL nor a name opens a new receipt without
                    // account, tax or category extras.
                    if (cat.Category.IconUrl == null && cat.Category.Name == null)
                    {
                        var expenseIntent = new Intent(this, typeof(ReceiptActivity));

                        expenseIntent.PutExtra("param_receipt_new", true);
                        expenseIntent.PutExtra("param_readonly", false);
                        expenseIntent.PutExtra("param_organization_id", _organization_id);
                        expenseIntent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                        expenseIntent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                        expenseIntent.PutExtra("param_transaction_id", _transactionId);

                        StartActivityForResult(expenseIntent, 2);
                    }
                    else
                    {
                        // Different types of expenses
                        if (cat.Category.Type == VerificationType.CAR_SPECIFICATION)
                        {
                            // Request codes used here: 31 for fleet trips, 26 for mileage, 30 for
                            // both allowance screens and 2 for receipts. OnActivityResult does not
                            // tell them apart.
                            if (cat.Category.HasFleetManagement)
                            {
                                Intent intent = new Intent(this, typeof(FleetManagementTripsActivity));
                                intent.PutExtra("param_organization_id", _organization_id);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId); // account number
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, 31);
                            }
                            else
                            {
                                Intent intent = new Intent(this, typeof(MileageActivity));
                                intent.PutExtra("param_organization_id", _organization_id);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId); // account number
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, 26);
                            }
                        }
                        else if (cat.Category.Type == VerificationType.SUBSISTENCE_ALLOWANCE)
                        {
                            // Domestic chooses the domestic allowance screen; otherwise the
                            // international one is opened.
                            if (cat.Category.Domestic)
                            {
                                Intent intent = new Intent(this, typeof(SubsistenceAllowanceActivity));
                                intent.PutExtra("param_organization_id", _organization_id);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId); // account number
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_readonly", false);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, 30);
                            }
                            else
                            {
                                Intent intent = new Intent(this, typeof(SubsistenceAllowanceInternationalActivity));
                                intent.PutExtra("param_organization_id", _organization_id);
                                intent.PutExtra("param_account_id",
                                    cat.Category.AccountingNumberId); // account number
                                intent.PutExtra("param_tax_account_number_selected",
                                    _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_readonly", false);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, 30);
                            }
                        }
                        else
                        {
                            // Any other category type opens a new receipt that carries the
                            // category's account, tax account, id and the transaction id.
                            var expenseIntent = new Intent(this, typeof(ReceiptActivity));

                            expenseIntent.PutExtra("param_receipt_new", true);
                            expenseIntent.PutExtra("param_readonly", false);
                            expenseIntent.PutExtra("param_organization_id", _organization_id);
                            expenseIntent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                            expenseIntent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                            expenseIntent.PutExtra("param_category_id", cat.Category.Id);
                            expenseIntent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                            expenseIntent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                            expenseIntent.PutExtra("param_transaction_id", _transactionId);

                            StartActivityForResult(expenseIntent, 2);
                        }
                    }
                }
            }
        }

      
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
			// Passes the child's result code and data, including a cancel, to this activity's
			// caller and then closes, so the caller receives it directly.
			SetResult(resultCode, data);
			Finish();
            
			base.OnActivityResult(requestCode, resultCode, data);
		}


		// Constants --------------------------------------------
		public static string PARAM_ORGANIZATION_ID = "param_organization_id";
	}

    /// <summary>
    /// Derives from Java.Lang.Object so it can be stored in View.Tag.
    /// </summary>
    public class CategoryHolder : Java.Lang.Object
    {
        public ExpenseCategory Category;
    }

    /// <summary>
    /// Binds a list of CategoryHolder items to the same grid item layout. GetItem returns null and
    /// GetItemId returns 0, so the category is reached through each view's Tag.
    /// </summary>
    public class GridViewItemAdapter : BaseAdapter
    {
        Context _context;
        List<CategoryHolder> _categories;

        public GridViewItemAdapter(Context ctx, List<CategoryHolder> categories)
        {
            _context = ctx;
            _categories = categories;
        }

        public override int Count
        {
            get { return _categories.Count; }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return 0;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            LayoutInflater inflater = _context.GetSystemService(Context.LayoutInflaterService) as LayoutInflater;
            View v = null;
            // Reuses a recycled view when one is given; otherwise it inflates a new one.
            if (convertView == null)
            {
                v = inflater.Inflate(Resource.Layout.griditem_experience_category, null);
            }
            else
            {
                v = convertView;
            }

            // The Tag is set on every bind, so a recycled view points to the category now shown in
            // it.
            v.Tag = _categories[position];

            ExpenseCategory cat = (_categories[position] as CategoryHolder).Category;
            
            ImageView icon = v.FindViewById<ImageView>(Resource.Id.categoryItemIcon);
            TextView header = v.FindViewById<TextView>(Resource.Id.categoryItemLabel);
            v.SetPadding(10, 10, 10, 10);
            
			// Uses the same icon choice as DisplayCategoryGroup: the inverted URL in dark mode and
			// the bundled icon when the URL is empty.
			var categoryIconUrl = Helpers.IsDarkMode() ? cat.InvertedIconUrl : cat.IconUrl;
			if (string.IsNullOrEmpty(categoryIconUrl))
			{
				icon.SetImageBitmap(Helpers.GetResourceBitmap(Resource.Drawable.categoryicon, 0, 0));
			}
			else
			{
				Helpers.BeginDownloadingImageAsync(categoryIconUrl, icon, true);
			}

            header.SetText(cat.Name, TextView.BufferType.Normal);
            
            return v;
        }
    }
}
