/*
 * Exercises CoreFacade.Instance directly. One test stores a receipt with one content item and one
 * custom field value, then reads it back by its id. The other signs in and syncs the custom field
 * scripts. It then loads the expense-record container and sets AMOUNT, catching the TAX_AMOUNT the
 * script reports through a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.jint;
using Xunit;

namespace Torrolix.Tests
{
	[Collection("App")]
	public class CoreTests : IClassFixture<FreshServer>
	{
		[Fact]
		public void ReceiptIsStoredWithItsChildrenAndReadBack()
		{
			// A fresh id per run keeps GetReceipt from finding a receipt left by an earlier run.
			var id = Guid.NewGuid().ToString("N");
			var receipt = new Receipt
			{
				Id = id,
				StoreName = "Coffee House",
				Status = StatusType.NORMAL,
				Content = new List<Content> { new Content { Id = "c1", FileName = "receipt.jpg", Type = Content.AttachmentType.RECEIPT } },
				CustomFieldValues = new List<CustomFieldValue> { new CustomFieldValue { Id = "v1", FieldDefinitionId = "project", StringValue = "P-7" } }
			};

			CoreFacade.Instance.AddReceipt(receipt, doUpload: false);
			var read = CoreFacade.Instance.GetReceipt(id);

			Assert.Equal("Coffee House", read.StoreName);
			Assert.Equal("receipt.jpg", Assert.Single(read.Content).FileName);
			Assert.Equal("P-7", Assert.Single(read.CustomFieldValues).StringValue);
		}
	
		/// <summary>
		/// Collects every definition the script reports through PropertyChanged;
		/// BeforePropertyChanged always returns true, and the other hooks do nothing.
		/// </summary>
		class ScriptCallback : IJintScriptCallback
		{
			public List<CustomFieldDefinition> Changed = new List<CustomFieldDefinition>();
			public bool BeforePropertyChanged(object[] definitions) => true;
			public void PropertyChanged(object[] definitions) => Changed.AddRange(JintHelper.ParseCustomFieldDefinitions(definitions));
			public void PropertyStatusChanged(object[] definitions) { }
			public void ExternalReceiptLoaded(object receipt) { }
			public void Confirm(string definitionId, string dialogText) { }
			public string JsonIfyContainer(bool includeImages = false, bool populateContainerObject = true) => null;
		}

		// The organization's script package (from the server) runs in Jint: typing the amount of a meal makes it set the VAT.
		[Fact]
		public void CustomFieldScriptSetsTheVatFromTheAmount()
		{
			ServerSyncTests.SignIn();
			// The sign-in sync fills Person asynchronously; Organizations[0] below needs at least
			// one organization.
			Assert.True(TestSetup.WaitFor(() => CoreFacade.Instance.Person?.Organizations?.Count > 0), "person synced");
			CoreFacade.Instance.Sync((int)UpdateType.CustomFieldScripts, true);
			// SetContainer is retried until it returns true, which needs the scripts fetched by
			// the preceding sync.
			Assert.True(TestSetup.WaitFor(() => CoreFacade.Instance.SetContainer(CustomFieldContainerType.EXPENSE_RECORD)), "script engine loaded");
			var callback = new ScriptCallback();
			// Registered before SetValue, so the script's changes reach Changed.
			CoreFacade.Instance.SetJintCallback(callback);
			CoreFacade.Instance.SetOrginsationAndCategoryName(CoreFacade.Instance.Person.Organizations[0].Id, "com.torrolix.economy.accounting.OtherExpenseCategory", "cat-meals");

			CoreFacade.Instance.SetValue(CoreFacade.Instance.GetCustomFieldDefinitions().First(d => d.Id == "AMOUNT"), "112");

			// Single fails if TAX_AMOUNT was reported more than once or not at all.
			Assert.Equal("12", callback.Changed.Single(d => d.Id == "TAX_AMOUNT").SelectedValue);
		}
	}
}
