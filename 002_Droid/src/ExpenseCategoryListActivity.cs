/*
 * Shows the expense categories of one organization as a grouped list and sends the chosen category
 * on to the next step. OnCreate reads the intent extras and finds the organization's
 * expense-management service. It can narrow that service's categories to one verification type and
 * drop the special types, then groups them by CategoryType in _categoriesHashTable. When exactly
 * one category remains, it is handled at once and no list is built. Otherwise BuildUI flattens the
 * groups into header and category rows in _items, which GenericBaseAdapter draws through
 * SetupMenuItemView. A tap reaches HandleCategorySelected, which either returns ids to the caller
 * or starts an editor activity whose result OnActivityResult passes back before closing.
 */
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content.PM;
using Android.Runtime;
using com.torrolix.mobile.core.BL;
using Service = com.torrolix.mobile.core.BL.Service;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core;
using Android.Locations;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using System;


namespace com.torrolix.mobile.droid
{
    [Activity(Label = "", Theme = "@style/SparaKvittot.Theme7.Back"
        , Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ExpenseCategoryListActivity : BaseAppcompatActivity, AdapterView.IOnItemClickListener
    {
        /// <summary>
        /// Read from the intent and forwarded to every activity started from here.
        /// </summary>
        private string _organizationId;
        private string _transactionId;
        private Organization _organization;
        /// <summary>
        /// UNKNOWN means no filter by verification type.
        /// </summary>
        private VerificationType _verificationTypeFilter;
        /// <summary>
        /// Filled from "param_return_category". When true, a selection returns account and category
        /// ids to the caller instead of opening an editor.
        /// </summary>
        private bool _returnAccountNumber;
        private bool _disableOrganizationChange;
        private bool _disableExpenseReportChange;
        /// <summary>
        /// Stays null when the organization, its Services or the expense-management service is
        /// missing.
        /// </summary>
        private List<ExpenseCategory> _categories;
        private Service _service;
        /// <summary>
        /// Filled only when "param_suggested_categories" is present. It is shown as its own group
        /// ahead of the others.
        /// </summary>
        private List<ExpenseCategory> _suggestedCategories;

        /// <summary>
        /// Maps each CategoryType to the list of categories of that type. Groups appear in the
        /// hashtable's enumeration order, not in the order the categories arrived.
        /// </summary>
        Hashtable _categoriesHashTable = new Hashtable();

        /// <summary>
        /// Row types stored on each BaseViewItem. SetupMenuItemView and OnItemClick branch on them.
        /// </summary>
        private const int ROWTYPE_HEADER = 1;
        private const int ROWTYPE_CATEGORY = 2;

        /// <summary>
        /// Flat row list handed to the adapter. BuildUI clears and refills it.
        /// </summary>
        private List<BaseViewItem> _items = new List<BaseViewItem>();

        ListView _listView;
        GenericBaseAdapter _adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // SetupMenuItemView is called by the adapter to fill each row's view. OnDestroy
            // removes the handler again.
            this._adapter = new GenericBaseAdapter(this, this._items);
            this._adapter.SetupView += this.SetupMenuItemView;

            SetContentView(Resource.Layout.ListLayout);

            _listView = FindViewById<ListView>(Android.Resource.Id.List);
            _listView.OnItemClickListener = this;
            _listView.Adapter = _adapter;
			SupportActionBar.SetHomeButtonEnabled (true);
			SupportActionBar.SetDisplayHomeAsUpEnabled (true);

            // The organization id uses the key constant from ExpenseCategoryActivity. The other
            // extras use literal keys.
            _organizationId = Intent.GetStringExtra(ExpenseCategoryActivity.PARAM_ORGANIZATION_ID);

            // May return null. Every later use of _organization is guarded.
            _organization = com.torrolix.mobile.core.CoreFacade.Instance.GetOrganization(_organizationId);
            // A missing extra yields UNKNOWN, which leaves all types in.
            _verificationTypeFilter = (VerificationType)Intent.GetIntExtra("param_verification_type", (int)VerificationType.UNKNOWN);
            _transactionId = Intent.GetStringExtra("param_transaction_id");
            _disableOrganizationChange = Intent.GetBooleanExtra("param_disable_organization_change", false);
            _disableExpenseReportChange = Intent.GetBooleanExtra("param_disable_expensereport_change", false);

            _returnAccountNumber = Intent.GetBooleanExtra("param_return_category", false);

            var suggestedCategoryString = Intent.GetStringExtra("param_suggested_categories");
            if (suggestedCategoryString != null)
            {
                // Deserialized from the extra's string into a list of categories.
                _suggestedCategories = com.torrolix.mobile.core.SAL.Helpers.deserializeAll<List<ExpenseCategory>>(suggestedCategoryString);
            }

            // When true, subsistence-allowance, car-specification and UNKNOWN categories are
            // removed below.
            var filterStdCategories = Intent.GetBooleanExtra("param_filter_std_categories", false);

            if (_organization != null && _organization.Services != null)
            {
                // Takes the first service of the expense-management type, or null when there is
                // none.
                _service = _organization.Services
                    .Where(s => s.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();

                if (_service != null && _verificationTypeFilter != VerificationType.UNKNOWN)
                {
                    // Where filters into a new list, so the service's own list is left as it is.
                    _categories = _service.Categories.Where(c => c.Type == _verificationTypeFilter).ToList();
                }
                else if (_service != null)
                {
                    // No copy is made here, so the removals below act on the service's own
                    // Categories list.
                    _categories = _service.Categories;
                }
				if (filterStdCategories && _categories != null) {
					// The loop runs backwards so RemoveAt never shifts an element that has not
					// been visited yet.
					for (int i = _categories.Count-1; i >= 0; i--) {
						if (_categories [i].Type == VerificationType.SUBSISTENCE_ALLOWANCE || 
							_categories [i].Type == VerificationType.CAR_SPECIFICATION || 
							_categories [i].Type == VerificationType.CAR_SPECIFICATION ||
							_categories [i].Type == VerificationType.CAR_SPECIFICATION ||
							_categories [i].Type == VerificationType.UNKNOWN)
							_categories.RemoveAt (i);
					}
				}
			}

            // With exactly one category, the list step is skipped and the category is treated as
            // tapped. BuildUI is not called in that case.
            if (_categories != null && _categories.Count == 1)
            {
                var category = _categories[0];

                HandleCategorySelected(new CategoryHolder { Category = category });
            }
            else
            {
                if (_categories != null)
                {
                    foreach (var category in _categories)
                    {
                        // Groups categories by CategoryType, creating a group on first sight of a
                        // type. For example, types A, B, A give two groups: A with two categories
                        // and B with one.
                        List<ExpenseCategory> categoryList = null;
                        if (_categoriesHashTable.ContainsKey(category.CategoryType))
                        {
                            categoryList = (List<ExpenseCategory>)_categoriesHashTable[category.CategoryType];
                        }
                        else
                        {
                            categoryList = new List<ExpenseCategory>();
                            _categoriesHashTable.Add(category.CategoryType, categoryList);
                        }

                        categoryList.Add(category);
                    }
                }

                // With no categories and no suggestions the list is simply empty.
                BuildUI();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Unhooks the row callback and the click listener so the adapter and list stop calling
            // into this finished activity.
            this._adapter.SetupView -= this.SetupMenuItemView;
            this._listView.OnItemClickListener = null;
        }
        
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            // Also reached from the action bar's Up button through OnOptionsItemSelected.
            this.Finish();
        }

        /// <summary>
        /// Any result from a started activity, including a cancel, is passed back unchanged to the
        /// caller and this screen closes. The requestCode is not checked.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            SetResult(resultCode, data);
            Finish();

            base.OnActivityResult(requestCode, resultCode, data);
        }
            
        protected void BuildUI()
        {
            // Rebuilt from scratch each time, so calling BuildUI again does not duplicate rows.
            _items.Clear();

			if (_suggestedCategories != null && _suggestedCategories.Count > 0) {
				// Suggested categories come first, under a localized header instead of a category
				// name.
				SetupCategoryGroup (_suggestedCategories, StringResourceAccessor.GetString("SUGGESTED_CATEGORIES"));
			}
						
			foreach (System.Collections.DictionaryEntry entry in _categoriesHashTable) {
				SetupCategoryGroup (entry.Value as List<ExpenseCategory>);
			}

			// Tells the adapter that _items changed so the list redraws.
			_adapter.NotifyDataSetChanged ();
		}

		/// <summary>
		/// Appends one header row and then one row per category. The header is added only for a
		/// non-empty list and falls back to the first category's CategoryName when no name is
		/// given. For example, a group of two categories yields three rows: the header and two
		/// category rows.
		/// </summary>
		private void SetupCategoryGroup(List<ExpenseCategory> categories, string name = null) {
			if (categories.Count > 0) {
				_items.Add (new BaseViewItem {
					Id = Resource.Layout.list_item_header,
					RowType = ROWTYPE_HEADER,
					Object = name == null ? categories [0].CategoryName : name,
				});
			}

			foreach (ExpenseCategory category in categories) {
				_items.Add (new BaseViewItem {
					Id = Resource.Layout.list_item_category,
					RowType = ROWTYPE_CATEGORY,
					Object = category,
				});
			}
		}

		/// <summary>
		/// Adapter callback that fills one recycled row view. A header row gets its string; a
		/// category row gets an icon and its Name.
		/// </summary>
		public void SetupMenuItemView (Object caller, EventArgs args)
		{
			var beArgs = (GenericBaseAdapterSetupArgs)args;
			if (beArgs.Item.RowType == ROWTYPE_HEADER) {
				beArgs.View.FindViewById<TextView> (Resource.Id.txtCategoryName).Text = beArgs.Item.Object as string;
			} else if (beArgs.Item.RowType == ROWTYPE_CATEGORY) {
				ImageView view = beArgs.View.FindViewById<ImageView> (Resource.Id.imgIcon);

				// Dark mode uses the inverted icon URL.
				var url = Helpers.IsDarkMode() ? (beArgs.Item.Object as ExpenseCategory).InvertedIconUrl : (beArgs.Item.Object as ExpenseCategory).IconUrl;
				// A null or empty URL shows the bundled nologo bitmap. Otherwise the image is
				// downloaded into the view at 30 dp square, converted to pixels for this screen.
				if (string.IsNullOrEmpty(url)) {
					view.SetImageBitmap (Helpers.GetResourceBitmap (Resource.Drawable.nologo, 0, 0));
				} else {
					Helpers.BeginDownloadingImageAsync(url, view, true, null, null,
						(int)ScreenMetrics.DpToPixels(30, this), (int)ScreenMetrics.DpToPixels(30, this));
				}

				beArgs.View.FindViewById<TextView> (Resource.Id.txtCategoryName).Text = (beArgs.Item.Object as ExpenseCategory).Name;
			}
		}

		/// <summary>
		/// Decides what a selected category leads to. In return mode the ids go back to the caller.
		/// Otherwise the category's type chooses which editor is started for result, and
		/// OnActivityResult forwards that editor's result.
		/// </summary>
		private void HandleCategorySelected(CategoryHolder cat)
        {
            if (cat != null)
            {
                if (_returnAccountNumber)
                {
                    Intent resultIntent = new Intent();
                    // Returns the category's account number, the service's tax account number and
                    // the category id, then closes with Ok.
                    resultIntent.PutExtra("param_account_number_selected", cat.Category.AccountingNumberId);
                    resultIntent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                    resultIntent.PutExtra("param_category_id", cat.Category.Id);
                    SetResult(Result.Ok, resultIntent);
                    Finish();
                }
                else
                {
                    // A category with neither IconUrl nor Name opens a new receipt without account
                    // or category ids.
                    if (cat.Category.IconUrl == null && cat.Category.Name == null)
                    {
                        var intent = new Intent(this, typeof(ReceiptActivity));
                        intent.PutExtra("param_receipt_new", true);
                        intent.PutExtra("param_readonly", false);
                        intent.PutExtra("param_organization_id", _organizationId);
                        intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                        intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                        intent.PutExtra("param_transaction_id", _transactionId);
                        StartActivityForResult(intent, Application.Constants.REQUEST_ADD_EXPENSE);
                    }
                    else
                    {
                        // Car-specification categories open the fleet-management trip list when
                        // HasFleetManagement is set, otherwise the mileage screen.
                        if (cat.Category.Type == VerificationType.CAR_SPECIFICATION)
                        {
                            if (cat.Category.HasFleetManagement)
                            {
                                var intent = new Intent(this, typeof(FleetManagementTripsActivity));
                                intent.PutExtra("param_organization_id", _organizationId);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_FLEETMANAGEMENT_TRIPS);
                            }
                            else
                            {
                                var intent = new Intent(this, typeof(MileageActivity));
                                intent.PutExtra("param_organization_id", _organizationId);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_MILEAGE);
                            }
                        }
                        else if (cat.Category.Type == VerificationType.SUBSISTENCE_ALLOWANCE)
                        {
                            // Subsistence-allowance categories open the domestic or the
                            // international screen. Both use the same request code.
                            if (cat.Category.Domestic)
                            {
                                var intent = new Intent(this, typeof(SubsistenceAllowanceActivity));
                                intent.PutExtra("param_organization_id", _organizationId);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_readonly", false);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_SUBSISTENCE_ALLOWANCE);
                            }
                            else
                            {
                                var intent = new Intent(this, typeof(SubsistenceAllowanceInternationalActivity));
                                intent.PutExtra("param_organization_id", _organizationId);
                                intent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                                intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                                intent.PutExtra("param_category_id", cat.Category.Id);
                                intent.PutExtra("param_readonly", false);
                                intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                                intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                                StartActivityForResult(intent, Application.Constants.REQUEST_SHOW_SUBSISTENCE_ALLOWANCE);
                            }
                        }
                        else
                        {
                            // Every other category opens a new receipt carrying the account, tax
                            // account and category ids plus the transaction id.
                            var intent = new Intent(this, typeof(ReceiptActivity));
                            intent.PutExtra("param_receipt_new", true);
                            intent.PutExtra("param_readonly", false);
                            intent.PutExtra("param_organization_id", _organizationId);
                            intent.PutExtra("param_account_id", cat.Category.AccountingNumberId);
                            intent.PutExtra("param_tax_account_number_selected", _service.TaxAccountingNumberId);
                            intent.PutExtra("param_category_id", cat.Category.Id);
                            intent.PutExtra("param_disable_organization_change", _disableOrganizationChange);
                            intent.PutExtra("param_disable_expensereport_change", _disableExpenseReportChange);
                            intent.PutExtra("param_transaction_id", _transactionId);
                            StartActivityForResult(intent, Application.Constants.REQUEST_ADD_EXPENSE);
                        }
                    }
                }
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
			// The action bar's Home (Up) item behaves like Back.
			if (item.ItemId == Android.Resource.Id.Home) {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

		public void OnItemClick (AdapterView parent, View view, int position, long id)
		{
			// The row's BaseViewItem is read from the view's Tag. Taps on header rows are ignored.
			var holder = (BaseViewItem)view.Tag;
			if (holder.RowType == ROWTYPE_CATEGORY) {
				HandleCategorySelected (new CategoryHolder { Category = holder.Object as ExpenseCategory });
			}
		}
    }
}
