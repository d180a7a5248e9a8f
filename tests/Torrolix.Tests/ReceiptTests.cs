using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Xunit;

namespace Torrolix.Tests
{
	// Receipts and expenses, each from the app's start through the host, and the rules they rest on.
	[Collection("App")]
	public class ReceiptTests : IClassFixture<FreshServer>
	{
		// A JPEG whose comment carries the text the server's OCR reads.
		static string Jpeg(string text)
		{
			// The file name is a new GUID, so parallel runs and earlier runs never share a photo
			// path.
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
			// ASCII turns any non-ASCII character into '?', so the OCR only sees plain ASCII text.
			var t = Encoding.ASCII.GetBytes(text);
			// The comment segment's length field counts its own two bytes, high byte first: a
			// 10-byte text gives 0x00, 0x0C. Texts over 65533 bytes do not fit the 16-bit field.
			File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, (byte)((t.Length + 2) >> 8), (byte)(t.Length + 2) }.Concat(t)
				.Concat(new byte[] { 0xFF, 0xC0, 0, 0x11, 8, 0, 16, 0, 16, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1, 0xFF, 0xD9 }).ToArray());
			return path;
		}
		/// <summary>
		/// The OCR reads these lines. The store name is what the feed shows later, and "Moms 26,25"
		/// is the VAT a scan fills in. The date here is overridden by the date picked in the first
		/// test.
		/// </summary>
		const string Receipt = "Clarion Hotel Sign\nTotal 245,00 SEK\nMoms 26,25\n2026-03-02\n";

		/// <summary>
		/// Gives null when no expense has this description, and the first one when several do.
		/// </summary>
		static JsonNode Expense(string device, string description) =>
			TestSetup.Api("expenses").AsObject()["expenseRecords"].AsArray().FirstOrDefault(e => (string)e["verification"]["description"] == description);
		/// <summary>
		/// Gives null when the expense carries no value for this field definition.
		/// </summary>
		static string Custom(JsonNode expense, string id) =>
			(string)expense["verification"]["customFields"].AsArray().FirstOrDefault(c => (string)c["fieldDefinitionId"] == id)?["stringValue"];

		/// <summary>
		/// Screens hold one more entry than the commands: screens[0] is before any command, and
		/// screens[n] is after the nth. Any screen showing an error or crash fails the test.
		/// </summary>
		static string[] Run(string device, params string[] commands)
		{
			var screens = DeviceHost.RunOn(device, commands);
			Assert.DoesNotContain(screens, s => s.Contains("error:") || s.Contains("crashed"));
			return screens;
		}

		// New expense from the home screen with a photo of the receipt (read by the server's OCR), a category, the organization's
		// custom fields and a payment type; the script computes the VAT from the category's rate, again for a second amount; the date picked
		// is the date saved; saved, it is on the feed and the server.
		[Fact]
		public void NewExpenseIsSavedWithCategoryCustomFieldsAndPhotoAndUploaded()
		{
			var photo = Jpeg(Receipt);
			var device = DeviceHost.NewDevice();
			// The random suffix makes the purpose unique, because the OCR gives every expense from
			// this photo the same description.
			var purpose = "Lunch " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var screens = Run(device, "type webview anna", "tap newReceiptButton", "dialog positive", "photo " + photo, "tap btnSnap", "photo " + photo,
				"tap IDCategoryName", "item list Meals", "type IDSubView@Amount 300", "type IDSubView@Amount 336",
				"tap IDSubView@Date", "type picker 2026-11-05", "dialog positive", "tap IDSubView@Payment", "dialog 1", "dialog positive",
				"tap IDSubView@Project", "dialog 1", "dialog positive", "type IDSubView@Purpose " + purpose, "tap saveButtonWhite", "dialog positive");
			// The expense is found by its purpose, as the description comes from the OCR.
			var expense = TestSetup.Api("expenses")["expenseRecords"].AsArray().First(e => Custom(e, "cf-purpose") == purpose);

			Assert.Contains("label \"Project code\"", screens[2]);
			// VAT of 12% included in the amount: 300 × 12 / 112 = 32.14, and 336 × 12 / 112 = 36.
			Assert.Matches("label \"VAT\"\\s+EditText \"32.14\"", screens[9]);
			Assert.Matches("label \"VAT\"\\s+EditText \"36\"", screens[10]);
			Assert.Contains("== MainActivity", screens[22]);
			// The feed shows the date picked (dd/MM/yyyy) and the last amount typed, not the
			// 245,00 the OCR read. The store name still comes from the OCR.
			Assert.Contains("Clarion Hotel Sign | 05/11/2026 12:00 | SEK336.00", screens[22]);
			// The picked date wins over the 2026-03-02 printed on the receipt.
			Assert.StartsWith("2026-11-05", (string)expense["verification"]["purchaseDate"]);
			Assert.Equal(purpose, Custom(expense, "cf-purpose"));
			Assert.Equal("P-1002", (string)expense["verification"]["customFields"].AsArray().First(c => (string)c["fieldDefinitionId"] == "cf-project")["tag"]["id"]);
			Assert.Equal(("cat-meals", "pay-company", 36.0), ((string)expense["categoryId"], (string)expense["paymentTypeId"], (double)expense["verification"]["taxAmount"]));
			Assert.Equal("RECEIPT_VERIFICATION", (string)expense["verification"]["content"][0]["type"]);
			Directory.Delete(device, true);
			File.Delete(photo);
		}

		// An expense opened from the home feed takes a new amount and custom field value; then it is deleted.
		[Fact]
		public void ExpenseFromTheFeedIsEditedThenDeleted()
		{
			var device = DeviceHost.NewDevice();
			var name = "Taxi " + Guid.NewGuid().ToString("N").Substring(0, 6);
			Run(device, "type webview anna", "tap newReceiptButton", "dialog positive", "back", "tap IDCategoryName", "item list Travel tickets",
				"type IDSubView@Description " + name, "type IDSubView@Amount 100", "tap saveButtonWhite",
				"item list " + name, "type IDSubView@Amount 160", "type IDSubView@Purpose Airport", "tap saveButtonWhite");
			// Read before deleting, since afterwards Expense gives null.
			var edited = Expense(device, name);
			var screens = Run(device, "item list " + name, "tap moreOptionsWhite", "menu action_RemoveReceipt", "dialog positive");

			Assert.Equal((160.0, "Airport"), ((double)edited["verification"]["amount"], Custom(edited, "cf-purpose")));
			// screens[3] follows the remove action, and screens[4] follows the confirmation.
			Assert.Contains("\"Do you want to remove the expense?\"", screens[3]);
			Assert.DoesNotContain(name, screens[4]);
			Assert.Null(Expense(device, name));
			Directory.Delete(device, true);
		}

		// Saving without the mandatory amount shows the script's validation in the app's own message; declining saves nothing.
		[Fact]
		public void SavingWithoutAmountWarnsAndSavesNothing()
		{
			var device = DeviceHost.NewDevice();
			var name = "Parking " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var screens = Run(device, "type webview anna", "tap newReceiptButton", "dialog positive", "back", "tap IDCategoryName", "item list Meals",
				"type IDSubView@Description " + name, "tap saveButtonWhite", "dialog negative");

			// screens[8] follows the save tap, and screens[9] follows declining the dialog, which
			// leaves the receipt screen open.
			Assert.Contains("dialog \"Validation failed\": \"Amount is required for the expense", screens[8]);
			Assert.Contains("== ReceiptActivity", screens[9]);
			Assert.Null(Expense(device, name));
			Directory.Delete(device, true);
		}

		// A photo taken for an attachment is listed in the attachment rows and uploaded with the expense.
		[Fact]
		public void AttachmentPhotoIsListedAndUploaded()
		{
			var photo = Jpeg("guest list");
			var device = DeviceHost.NewDevice();
			var name = "Dinner " + Guid.NewGuid().ToString("N").Substring(0, 6);
			var screens = Run(device, "type webview anna", "tap newReceiptButton", "dialog positive", "back", "tap tvDescription@New", "dialog 0", "dialog positive",
				"dialog positive", "photo " + photo, "tap btnSnap", "photo " + photo, "type dialog_keyedit_edit Guest list", "dialog positive",
				"tap IDCategoryName", "item list Meals", "type IDSubView@Description " + name, "type IDSubView@Amount 80", "tap saveButtonWhite");
			var content = Expense(device, name)["verification"]["content"].AsArray();

			Assert.Contains("== TakePhotoOpenCVActivity", screens[9]);
			// The new attachment's row comes before the "New" row that adds one more.
			Assert.Matches("tvDescription TextView \"Guest list\"[\\s\\S]*tvDescription TextView \"New\"", screens[13]);
			Assert.Equal("Guest list", (string)content.Single(c => (string)c["type"] == "ATTACHMENT")["description"]);
			Directory.Delete(device, true);
			File.Delete(photo);
		}

		// The receipt menu's scan sends the photo to the server's OCR and fills the fields that are empty.
		[Fact]
		public void ScanFromTheReceiptMenuFillsTheEmptyFields()
		{
			var photo = Jpeg(Receipt);
			// DeviceHost.Run skips the error check of Run, and no device folder is kept.
			var screens = DeviceHost.Run("type webview anna", "tap newReceiptButton", "dialog positive", "photo " + photo, "tap btnSnap", "photo " + photo,
				"type IDSubView@Amount 300", "type IDSubView@VAT ", "tap moreOptionsWhite", "menu action_OCR");
			File.Delete(photo);

			Assert.DoesNotMatch("label \"VAT\"\\s+EditText \"", screens[8]);
			Assert.Contains("action_OCR \"Scan receipt\"", screens[9]);
			Assert.Matches("label \"VAT\"\\s+EditText \"26.25\"", screens[10]);
			// The amount stays 300, not the receipt's 245: the scan only fills empty fields.
			Assert.Matches("label \"Amount \\*\"\\s+EditText \"300\"", screens[10]);
			Assert.Contains("toast:     Analysing receipt...", screens[10]);
		}

		// A photo shared into the app (LoginActivity → OCRViewActivity) becomes a new expense with that photo, uploaded.
		[Fact]
		public void SharedPhotoBecomesAnExpenseWithThePhoto()
		{
			// Unique text gives this photo bytes no other upload has, so the match below is this
			// photo's.
			var photo = Jpeg("Shared " + Guid.NewGuid().ToString("N"));
			var device = DeviceHost.NewDevice();
			var screens = Run(device, "type webview anna", "start LoginActivity action=android.intent.action.SEND type=image/jpeg stream=" + photo, "tap ocr_create_expense");
			var urls = TestSetup.Api("expenses")["expenseRecords"].AsArray().SelectMany(e => e["verification"]["content"].AsArray()).Select(c => (string)c["url"]).ToList();
			using var db = new SQLite.SQLiteConnection(Path.Combine(device, "Documents", "SparaKvittotDbProd.db3"));
			using var http = new HttpClient();
			// Downloading an attachment needs the device's own session token as a query parameter.
			var token = "?authenticationToken=" + db.ExecuteScalar<string>("select AuthenticationToken from LoginInfo");

			Assert.Contains("== OCRViewActivity", screens[2]);
			Assert.Contains("== MainActivity", screens[3]);
			// Every attachment URL on the server is fetched; one must return the photo's bytes
			// unchanged.
			Assert.Contains(urls, u => http.GetByteArrayAsync(u + token).Result.SequenceEqual(File.ReadAllBytes(photo)));
			// Closed here, because `using` would only close the database after the folder is
			// deleted.
			db.Dispose();
			Directory.Delete(device, true);
			File.Delete(photo);
		}

		// Guests of a representation expense are saved with it; a later expense finds them by the server's guest search.
		[Fact]
		public void RepresentationGuestsAreSavedAndFoundAgain()
		{
			var device = DeviceHost.NewDevice();
			var guest = "Bob " + Guid.NewGuid().ToString("N").Substring(0, 6);
			// The guest goes into row #2, because row 1 holds the signed-in person. The second
			// expense types only the first six characters to trigger the server's search.
			var screens = Run(device, "type webview anna", "tap newReceiptButton", "dialog positive", "back", "tap IDCategoryName", "item list Client entertainment",
				"type IDSubView@Description Dinner with " + guest, "type IDSubView@Amount 1200", "tap IDAddGuestImageView", "type actv#2 " + guest, "type tilCustomer#2 Contoso",
				"tap saveButtonWhite", "tap newReceiptButton", "back", "tap IDCategoryName", "item list Client entertainment", "tap IDAddGuestImageView",
				"type actv#2 " + guest.Substring(0, 6), "item actv#2 " + guest);
			var guests = Expense(device, "Dinner with " + guest)["representation"]["guests"].AsArray();

			// The signed-in person is always the first guest, before the added one.
			Assert.Equal(new[] { "Anna Lind", guest }, guests.Select(g => (string)g["name"]));
			Assert.Equal("Contoso", (string)guests[1]["company"]);
			// The suggestion pairs the guest with the company saved on the first expense.
			Assert.Contains(guest + " (Contoso)", screens[18]);
			Assert.Matches("actv AutoCompleteTextView \"" + guest + "\"\\s+tilCustomer TextInputLayout label \"Company\"\\s+EditText \"Contoso\"", screens[19]);
			Directory.Delete(device, true);
		}

		// The home feed lists the card transactions (after a refresh); one becomes an expense, another is marked private.
		[Fact]
		public void CardTransactionBecomesAnExpenseAndAnotherIsMarkedPrivate()
		{
			var device = DeviceHost.NewDevice();
			// The Refresh loads the card transactions. screens[3] shows the item's menu, and
			// screens[4] the new expense with the transaction's amount.
			var screens = Run(device, "type webview anna", "menu action_refresh", "item list Circle K", "menu item_create_expense", "dialog positive", "back",
				"tap IDCategoryName", "item list Fuel", "tap saveButtonWhite", "dialog positive", "item list Taxi Berlin", "menu item_mark_as_private", "dialog positive");
			var transactions = TestSetup.Api("cardtransactions")["cardTransactions"].AsArray();
			var expense = Expense(device, "Circle K Gothenburg");

			Assert.Contains("Circle K Gothenburg | ", screens[2]);
			Assert.Contains("item_create_expense \"Create expense\"", screens[3]);
			Assert.Matches("label \"Amount \\*\"\\s+EditText \"612.4\"", screens[4]);
			Assert.Equal(("cat-fuel", "ct-1002"), ((string)expense["categoryId"], (string)expense["verification"]["cardTransaction"]["id"]));
			// The transaction points back to the expense made from it.
			Assert.Equal((string)expense["id"], (string)transactions.Single(t => (string)t["id"] == "ct-1002")["voucherId"]);
			Assert.True((bool)transactions.Single(t => (string)t["id"] == "ct-1003")["isPrivate"]);
			Assert.DoesNotContain("Taxi Berlin", screens[13]);
			Directory.Delete(device, true);
		}

		// The organization's script validates the expense: a missing amount is a required field the app lets the user save anyway
		// (the question the receipt screen asks); with the amount the field is no longer reported.
		[Fact]
		public void MissingMandatoryAmountIsReportedUntilItIsSet()
		{
			var record = ScriptRecord();
			var missing = CoreFacade.Instance.Validate(record.Verification.Identifier).Result;
			// The amount is set as text, as the app's field would give it.
			CoreFacade.Instance.SetValue(CoreFacade.Instance.GetCustomFieldDefinitions().First(d => d.Id == "AMOUNT"), "95");
			var after = CoreFacade.Instance.Validate(record.Verification.Identifier).Result;

			Assert.Equal(ValidateResponse.ErrorCode.REQUIRED_FIELD, missing.Single(r => r.Key == "AMOUNT").Error);
			// A missing required field still lets the expense be saved once the user confirms.
			Assert.True(ValidateResponse.CanSave(missing));
			Assert.Contains("Amount is required for the expense", ValidateResponse.FormatText(missing));
			Assert.DoesNotContain(after, r => r.Key == "AMOUNT");
		}

		// Custom field values the script holds go onto the expense's verification when the expense is populated for saving.
		[Fact]
		public void CustomFieldValuesAreStoredOnTheVerification()
		{
			var record = ScriptRecord();
			var fields = CoreFacade.Instance.GetCustomFieldDefinitions();
			CoreFacade.Instance.SetListValue(fields.First(d => d.Id == "cf-project"), new CustomFieldValueTag { Id = "P-1001", Value = "Apollo" });
			CoreFacade.Instance.SetValue(fields.First(d => d.Id == "cf-purpose"), "Workshop");
			// Script values reach the verification only through PopulateContainer.
			CoreFacade.Instance.PopulateContainer(record);

			var values = record.ReceiptVerification.CustomFieldValues;
			Assert.Equal("P-1001", values.Single(v => v.FieldDefinitionId == "cf-project").Tag.Id);
			Assert.Equal("Workshop", values.Single(v => v.FieldDefinitionId == "cf-purpose").StringValue);
		}

		// A meal expense without amount loaded into the organization's script engine (downloaded as at sign-in).
		static ExpenseRecord ScriptRecord()
		{
			ServerSyncTests.SignIn();
			// Forces the download of the scripts, as at sign-in.
			CoreFacade.Instance.Sync((int)UpdateType.CustomFieldScripts, true);
			// SetContainer fails until the scripts have arrived, so it is retried.
			Assert.True(TestSetup.WaitFor(() => CoreFacade.Instance.SetContainer(CustomFieldContainerType.EXPENSE_RECORD)), "script engine loaded");
			var record = new ExpenseRecord { OrganizationId = CoreFacade.Instance.Person.Organizations[0].Id, CategoryId = "cat-meals",
				Verification = new ReceiptVerification { Description = "Sandwich", PurchaseDate = DateTime.UtcNow } };
			// Tests use the returned record, not the one built here.
			return CoreFacade.Instance.PrepareReceiptVerification(record);
		}
	}
}
