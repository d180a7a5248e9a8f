using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Torrolix.Tests
{
	// Expense reports and My expenses through the app's screens. Each test brings its own loose expenses to the server (as expenses made
	// elsewhere reach the user), dated later than any other so that they head the report's list of other expenses, and removes what it made.
	[Collection("App")]
	public class ExpenseReportTests : IClassFixture<FreshServer>, IDisposable
	{
		/// <summary>
		/// A fresh instance of this class serves each test, so this list, the name and the day
		/// belong to one test only. Every id added here is deleted in Dispose.
		/// </summary>
		readonly List<string> expenses = new List<string>();
		/// <summary>
		/// The report's name is unique to this test. Reports() filters by it, so reports made by
		/// other tests on the shared server never match.
		/// </summary>
		readonly string name = "Trip " + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// This is the date part only; Expense adds a minute per expense to it.
		/// </summary>
		readonly DateTime day = DateTime.UtcNow.Date.AddYears(70);

		/// <summary>
		/// Dispose runs after the test whether it passed or not. The report is found by name at
		/// this point because the screens made it, not the test.
		/// </summary>
		public void Dispose()
		{
			// Deletion is a PUT carrying a delete flag, for expenses and reports alike.
			foreach (var path in expenses.Select(id => "expenses/" + id).Concat(Reports().Select(r => "expensereports/" + r["id"])))
				TestSetup.Api(path, HttpMethod.Put, "{\"delete\":true}");
		}

		// A loose expense on the server (a receipt, or with a category of mileage a mileage of that many km); the later made, the higher in the report's list.
		string Expense(string description, double amount, string category = "cat-meals")
		{
			// The count is read before the new id is added. The first expense is at 00:00, the
			// second at 00:01 and the third at 00:02, so the later made sorts higher.
			var date = day.AddMinutes(expenses.Count).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
			var verification = category.StartsWith("cat-mileage") ? $"CarSpecification\",\"distance\":{amount.ToString(CultureInfo.InvariantCulture)},\"distanceUnit\":\"KM\",\"travelDate\":\"{date}\",\"comment"
				: $"ReceiptVerification\",\"purchaseDate\":\"{date}\",\"description";
			var body = $"{{\"organizationId\":\"acme0000000000000000000000000001\",\"categoryId\":\"{category}\",\"status\":\"NORMAL\",\"verification\":{{\"classType\":" +
				$"\"com.torrolix.economy.accounting.travel.{verification}\":\"{description}\",\"amount\":{amount.ToString(CultureInfo.InvariantCulture)},\"currency\":\"SEK\"}}}}";
			// The POST answers with the expense it made, id included.
			var made = TestSetup.Api("expensereports", HttpMethod.Post, body);
			expenses.Add((string)made["id"]);
			return (string)made["id"];
		}

		List<JsonNode> Reports() => TestSetup.Api("expensereports").AsObject()["expenseReports"].AsArray().Where(r => (string)r["name"] == name).ToList();
		/// <summary>
		/// Fails unless exactly one report carries this test's name.
		/// </summary>
		JsonNode Report() => Assert.Single(Reports());

		// Signed in, the custom-field scripts fetched (home's refresh; the report's validation runs them), a new report named by the test.
		string[] NewReport(params string[] then) => new[] { "type webview anna", "menu action_refresh", "tap notificationFab", "menu item_expensereport", "type til@Purpose " + name }.Concat(then).ToArray();
		/// <summary>
		/// The address typed here is the one the first test expects in the report's recipients.
		/// </summary>
		static readonly string[] Recipient = { "tap expense_activity_RP_header_button", "tap i_expmail_address", "type dialog_keyedit_edit boss@acme.example", "dialog positive" };
		/// <summary>
		/// Joins the step lists in the order given.
		/// </summary>
		static string[] With(params string[][] parts) => parts.SelectMany(p => p).ToArray();

		// A new report with comment, cost centre, project, a recipient and one of three loose expenses (one a mileage), saved: on the server and on My expenses.
		[Fact]
		public void NewReportIsSavedWithItsDetailsAndIncludedExpense()
		{
			// The three are made in this order, so the list reads mileage (#1), lunch (#2), taxi
			// (#3). Radio #2 therefore takes the lunch only.
			var left = Expense("Taxi to airport", 345.50, "cat-travel");
			var taken = Expense("Lunch with team", 210);
			var mileage = Expense("Drive to client", 63, "cat-mileage-own");

			var commands = NewReport(With(new[] { "type til@Comment Client visit", "tap til@Cost", "dialog 1", "dialog positive", "tap til@Project", "dialog positive" },
				Recipient, new[] { "tap i_expincluded_radio#2", "menu expenseEditSaveMenuItem", "item bottomNavigation 1" }));
			// screens[i] is the screen after the first i steps, so screens[commands.Length] is the
			// one after the last step.
			var screens = DeviceHost.Run(commands);

			Assert.Contains(name + " | 1 expense", screens[commands.Length]);
			var report = Report();
			Assert.Equal(("NORMAL", "Client visit", "boss@acme.example", "cc-200", "project-apollo"),
				((string)report["status"], (string)report["comment"], (string)report["recipients"], (string)report["costCenterId"], (string)report["projectId"]));
			Assert.Equal((string)report["id"], (string)TestSetup.Api("expenses/" + taken)["expenseReportId"]);
			Assert.Null(TestSetup.Api("expenses/" + left)["expenseReportId"]);
			Assert.Null(TestSetup.Api("expenses/" + mileage)["expenseReportId"]);
		}

		// Opened from My expenses, a food benefit added from inside the report (its FAB), the comment changed, the new expense removed again.
		[Fact]
		public void ReportOpenedFromMyExpensesIsChangedAndGetsAndLosesAnExpense()
		{
			var kept = Expense("Hotel Bergen", 1200);
			var commands = NewReport(With(Recipient, new[] { "tap i_expincluded_radio#1", "menu expenseEditSaveMenuItem", "item bottomNavigation 1", "item list 1",
				"tap fab_button", "menu item_foodbenefit", "type WebView " + day.ToString("yyyy-MM-dd"), "type til@Comment Changed plans", "tap i_expincluded_radio#1", "menu expenseEditSaveMenuItem" }));
			var screens = DeviceHost.Run(commands);
			// Food benefits are listed only when asked for. Expenses without a voucher date give
			// null, which "== true" turns into false.
			var food = TestSetup.Api("expenses?includeFoodBenefitsRecords=true").AsObject()["expenseRecords"].AsArray()
				.First(e => ((string)e["verification"]["voucherDate"])?.StartsWith(day.ToString("yyyy-MM-dd")) == true);
			// Added so that Dispose deletes it too.
			expenses.Add((string)food["id"]);

			// This is the screen just before the comment is typed, which is right after the food
			// benefit came back into the report.
			var added = screens[Array.IndexOf(commands, "type til@Comment Changed plans")];
			// "." does not match a newline, hence (.|\n).
			Assert.Matches("INCLUDED EXPENSES(.|\n)*Food benefit(.|\n)*Hotel Bergen(.|\n)*OTHER EXPENSES", added);
			Assert.Contains("== MainActivity", screens[commands.Length]);
			Assert.Equal("Changed plans", (string)Report()["comment"]);
			Assert.Equal((string)Report()["id"], (string)TestSetup.Api("expenses/" + kept)["expenseReportId"]);
			Assert.Null(food["expenseReportId"]);
		}

		// The preview is the server's page of the report, with the included expenses only and their sum.
		[Fact]
		public void PreviewShowsTheIncludedExpensesAndTheirTotal()
		{
			Expense("Parking", 99);
			Expense("Train ticket", 76.55, "cat-travel");
			Expense("Dinner", 123.45);

			var commands = NewReport(With(Recipient, new[] { "tap i_expincluded_radio#1", "tap i_expincluded_radio#2", "menu expenseEditSaveMenuItem",
				"item bottomNavigation 1", "item list 1", "menu expenseEditPreviewMenuItem" }));
			var preview = DeviceHost.Run(commands)[commands.Length];

			Assert.Contains("== WebViewActivity", preview);
			Assert.Contains("page \"Expense report: " + name + "\"", preview);
			Assert.Contains("Dinner 123.45 SEK", preview);
			Assert.Contains("Train ticket 76.55 SEK", preview);
			Assert.DoesNotContain("Parking", preview);
			// 123.45 + 76.55 = 200.00. Parking (99) sits at radio #3, so it is left out.
			Assert.Contains("Total: 200.00 SEK", preview);
		}

		// A sent report is locked and listed as submitted (ExpenseReportListActivity), its page offers
		// to take it back; taken back it is open again and its message history tells both.
		[Fact]
		public void SentReportIsSubmittedAndLockedUntilTakenBack()
		{
			var expense = Expense("Conference fee", 950);
			// One device for both runs, so the second run starts signed in and with the state left
			// by the first.
			var device = DeviceHost.NewDevice();
			var commands = NewReport(With(Recipient, new[] { "tap i_expincluded_radio#1", "menu expenseEditSaveMenuItem", "item bottomNavigation 1",
				"item list 1", "tap TextView@SEND", "dialog positive" }));
			var sent = DeviceHost.RunOn(device, commands)[commands.Length];
			// The server is read now, before the take-back below changes status and lock.
			var status = (string)Report()["status"];
			var locked = (bool?)TestSetup.Api("expenses/" + expense)["isLocked"];
			var rows = sent.Split('\n').Where(l => l.TrimStart().StartsWith("[")).ToList();
			var submitted = rows.FindIndex(l => l.Contains("SUBMITTED"));
			var again = DeviceHost.RunOn(device, "item bottomNavigation 1", "item list " + (submitted + 1), "item list 0", "menu TakeBack", "dialog positive", "item list 1", "tap tv_readCount");
			// The device folder is deleted before the asserts, so a failing assert does not leave
			// it behind.
			System.IO.Directory.Delete(device, true);

			Assert.Contains("toast: The report has been sent.", sent);
			// Once sent, the report is no longer listed by name on My expenses.
			Assert.DoesNotContain(name, sent);
			Assert.Contains("Other expenses", rows[submitted + 1]);
			Assert.Equal(("SENT", true), (status, locked));
			Assert.Contains("== ExpenseReportListActivity \"Submitted\"", again[2]);
			Assert.Contains("[0] " + name, again[2]);
			Assert.Contains("Status: SENT", again[3]);
			Assert.Contains(name + " | 1 expense", again[5]);
			Assert.Contains("tv_readCount TextView \"Taken back by Anna Lind\"", again[6]);
			Assert.Matches("Messages(.|\n)*Sent by Anna Lind to boss@acme.example(.|\n)*Taken back by Anna Lind", again[7]);
			Assert.Equal("NORMAL", (string)Report()["status"]);
			Assert.Equal(false, (bool?)TestSetup.Api("expenses/" + expense)["isLocked"]);
		}

		// Sending without a recipient, then without expenses, shows the code's own messages; the unsaved new report is dropped on leaving.
		[Fact]
		public void SendingWithoutRecipientOrExpensesIsRefused()
		{
			Expense("Coffee", 35);

			// The first SEND has no recipient. The second has a recipient but no included expense.
			// "back" then leaves, and the dialog is confirmed.
			var commands = NewReport(With(new[] { "tap TextView@SEND", "dialog positive" }, Recipient, new[] { "tap TextView@SEND", "dialog positive", "back", "dialog positive" }));
			var screens = DeviceHost.Run(commands);

			// IndexOf finds the first SEND and LastIndexOf the second; + 1 is the screen after
			// each one.
			Assert.Contains("dialog \"Error\": \"Please add a recipient.\"", screens[Array.IndexOf(commands, "tap TextView@SEND") + 1]);
			Assert.Contains("dialog \"Error\": \"No expenses are included in the report. Add at least one expense before sending.\"", screens[Array.LastIndexOf(commands, "tap TextView@SEND") + 1]);
			Assert.Contains("== MainActivity", screens[commands.Length]);
			// The report was never saved, so the server holds none by this name.
			Assert.Empty(Reports());
		}

		// A saved draft deleted from its menu is gone from My expenses and the server, its expense loose again.
		[Fact]
		public void DeletedDraftReleasesItsExpenses()
		{
			var expense = Expense("Office chair", 1490);

			var commands = NewReport(With(Recipient, new[] { "tap i_expincluded_radio#1", "menu expenseEditSaveMenuItem", "item bottomNavigation 1", "item list 1",
				"menu expenseEditDeleteMenuItem", "dialog positive" }));
			var screens = DeviceHost.Run(commands);

			// This is the screen after the delete menu item, that is, the confirmation dialog.
			Assert.Contains("Do you want to remove the expense report?", screens[commands.Length - 1]);
			Assert.DoesNotContain(name, screens[commands.Length]);
			Assert.Empty(Reports());
			Assert.Null(TestSetup.Api("expenses/" + expense)["expenseReportId"]);
		}
	}
}
