// The receipt screen's pickers for its custom fields (ReceiptActivity.CreateControl), done with this app's own
// dialogs and screens; and the members its parts use that no part of the first commit declares.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Support.Design.Widget;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;

namespace com.torrolix.mobile.droid
{
	public partial class ReceiptActivity
	{
		// The field whose value a photo of the receipt is taken for, and the camera frames seen since.
		CustomFieldDefinitionTag _modifyCft;
		int CameraFrameCount;
		// Ids of the categories where liquor may not be declared; the server sends no such list, so none are.
		protected List<string> _liquorCategories;

		// Picks a value for a list field: from its script list, its search handler or (organization fields) the person's organizations.
		void PickListValue(CustomFieldDefinitionTag cft)
		{
			var def = cft.CustomFieldDefinition;
			List<CustomFieldValueTag> values;
			if (def.HasOnSearchHandler)
				values = CoreFacade.Instance.OnSearch(def, "").Select(s => new CustomFieldValueTag { Id = s.Id, Value = s.Value, SortOrder = s.SortOrder }).ToList();
			else if (def.Type == CustomFieldType.ORGANIZATION)
				values = CoreFacade.Instance.Person.Organizations.Select(o => new CustomFieldValueTag { Id = o.Id, Value = o.Name }).ToList();
			else
				values = CoreFacade.Instance.GetCustomFieldScriptList(def.ListId)?.Values?.Select(v => new CustomFieldValueTag { Id = v.Id, Value = v.Value, SortOrder = v.SortOrder }).ToList();
			// A null or empty list opens no dialog and leaves the field as it was.
			if (values == null || values.Count == 0)
				return;

			// When the stored id is not in the list, FindIndex gives -1 and the dialog preselects
			// the first entry instead.
			int index = values.FindIndex(v => v.Id == def.SelectedValue);
			new DialogHelper(SupportFragmentManager, this).AskForOption(def.Placeholder, values.Select(v => v.Value).ToArray(), index < 0 ? 0 : index, result =>
			{
				if (result.Result != DialogHelper.DialogResult.OK)
					return;
				// result.Selected indexes values, because the names were built from values in the
				// same order.
				var value = values[result.Selected];
				(cft.SubView as TextInputLayout).EditText.Text = value.Value;
				// The definition keeps the id; the text box shows only the value.
				def.SelectedValue = value.Id;
				SetListValue(def, value);
			});
		}

		void PickDate(CustomFieldDefinitionTag cft)
		{
			var def = cft.CustomFieldDefinition;
			new DialogHelper(SupportFragmentManager, this).EditDate(def.Placeholder, def.Date, result =>
			{
				if (result.Result != DialogHelper.DialogResult.OK)
					return;
				def.Date = result.Date;
				(cft.SubView as TextInputLayout).EditText.Text = def.DateInLocalTime;
				// SelectedValue is passed on unchanged; the new date travels on def.Date, which
				// was set just above.
				SetValue(def, def.SelectedValue);
			});
		}

		void PickStore()
		{
			var intent = new Intent(this, typeof(SelectStoresActivity));
			intent.PutExtra(Application.Constants.PARAM_ORGANIZATION_ID, _organizationId);
			// The chosen store comes back as an activity result under REQUEST_SELECT_STORE.
			StartActivityForResult(intent, Application.Constants.REQUEST_SELECT_STORE);
		}

		void PickRepresentationType(TextInputLayout til)
		{
			var types = _customRepresentationTypes;
			// A representation type code that is not in the list preselects the first type.
			int index = types.FindIndex(t => t.Code == _record.Representation.Type);
			new DialogHelper(SupportFragmentManager, this).AskForOption(til.Hint, types.Select(t => t.Text).ToArray(), index < 0 ? 0 : index, result =>
			{
				if (result.Result != DialogHelper.DialogResult.OK)
					return;
				_record.Representation.Type = types[result.Selected].Code;
				til.EditText.Text = types[result.Selected].Text;
				SetDirty();
			});
		}

		void PickCardTransaction()
		{
			var intent = new Intent(this, typeof(TransactionExpenseListActivity));
			intent.PutExtra(Application.Constants.PARAM_EXPENSE_RECORD_ID, _record.Id);
			intent.PutExtra(Application.Constants.PARAM_ORGANIZATION_ID, _organization.Id);
			// ReceiptVerification and its CardTransaction must both be non-null when this is
			// called.
			intent.PutExtra(Application.Constants.PARAM_TRANSACTION_ID, _record.ReceiptVerification.CardTransaction.Id);
			StartActivityForResult(intent, Application.Constants.REQUEST_SELECT_EXPENSE);
		}

		// A field changed: the expense (or receipt) takes over what the custom-field scripts now hold.
		void PopulateMappedFields()
		{
			// The cast to object gives both branches of the conditional a common type.
			CoreFacade.Instance.PopulateContainer(_containerType == CustomFieldContainerType.RECEIPT ? (object)_receipt : _record);
		}

		// A report of another organization than the expense's serves another business purpose.
		bool IsDeviatingReport(ExpenseReport report)
		{
			return report.OrganizationId != _organizationId;
		}

		// Index of the report with the given id in the list, -1 when it is not there.
		int SearchExpenseReport(IList<ExpenseReport> reports, string reportId)
		{
			for (int i = 0; i < reports.Count; i++)
				if (reports[i].Id == reportId)
					return i;
			return -1;
		}
	}
}
