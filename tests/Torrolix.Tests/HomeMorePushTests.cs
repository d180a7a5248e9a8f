using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Torrolix.Tests
{
	// Home, to-dos, messages, More (purchases, account settings, web pages), push notifications, the network going and coming.
	[Collection("App")]
	public class HomeMorePushTests : IClassFixture<FreshServer>
	{
		/// <summary>
		/// The class type the server expects in a receipt verification's JSON.
		/// </summary>
		const string ReceiptVerification = "com.torrolix.economy.accounting.travel.ReceiptVerification";

		/// <summary>
		/// Dated now, with status NEW and neither category nor organization; returns the new
		/// expense's id.
		/// </summary>
		static string AddExpenseOnWeb(string description) => TestSetup.Api("expensereports", HttpMethod.Post, new JsonObject { ["status"] = "NEW", ["verification"] = new JsonObject {
			["classType"] = ReceiptVerification, ["amount"] = 47.5, ["currency"] = "SEK", ["purchaseDate"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), ["description"] = description } }.ToJsonString())["id"].ToString();

		static void DeleteExpenseOnWeb(string id) => TestSetup.Api("expenses/" + id, HttpMethod.Put, new JsonObject { ["delete"] = true }.ToJsonString());

		// Home shows the person's organization with its header and feeds from the sync; Refresh syncs what came meanwhile.
		[Fact]
		public void HomeShowsTheOrganizationFeedsAndRefreshSyncs()
		{
			var description = "Parking " + Guid.NewGuid().ToString("N").Substring(0, 6);
			string id = null;
			var device = DeviceHost.NewDevice();
			// A Func step runs between steps, at that moment in the run, and returns the step to
			// take. So the expense is added after sign-in: screens[2] lacks it and the refresh
			// (screens[3]) shows it.
			var screens = DeviceHost.RunLive(device, "type webview anna", (Func<string>)(() => { id = AddExpenseOnWeb(description); return "screen"; }), "menu action_refresh");
			// Cleanup comes before the asserts, so it happens even when one fails.
			DeleteExpenseOnWeb(id);
			Directory.Delete(device, true);

			Assert.Contains("viewheadPager ViewPager page 0 of 1", screens[1]);
			Assert.Contains("TextView \" MY EXPENSES\"", screens[1]);
			Assert.Contains("TextView \" ACME NEWS\"", screens[1]);
			Assert.Contains("[0] New travel policy", screens[1]);
			Assert.DoesNotContain(description, screens[2]);
			Assert.Contains(description + " | ", screens[3]);
		}

		// A to-do opens in its own page; once handled the to-do list and its badge no longer count it.
		[Fact]
		public void AHandledTodoLeavesTheTodoList()
		{
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 2", "tap fragment_notifications_webview New travel policy",
				"tap WebView Mark as handled", "tap WebView Back");

			Assert.Contains("page \"To-dos\"", screens[2]);
			Assert.Contains("link \"New travel policy\"", screens[2]);
			Assert.Contains("== WebViewActivity", screens[3]);
			Assert.Contains("| Take the train for trips under 500 km.", screens[3]);
			Assert.Contains("page \"To-dos\"", screens[5]);
			Assert.DoesNotContain("New travel policy", screens[5]);
			// Reads the to-do count from the badge on the bottom navigation.
			int Badge(string s) => int.Parse(Regex.Match(s, "notificationMenu BottomNavigationItemView\\s+notificationsBadgeTextView TextView \"(\\d+)\"").Groups[1].Value);
			Assert.Equal(Badge(screens[2]) - 1, Badge(screens[5]));
		}

		// An expense the approver rejected is a to-do that opens the expense in its report.
		[Fact]
		public void ARejectedExpenseTodoOpensItsReport()
		{
			// A rejected report holding one rejected expense with an approval comment; together
			// they make the to-do.
			var report = TestSetup.Api("expensereports", HttpMethod.Post, new JsonObject { ["name"] = "Trip to Malmö", ["status"] = "REJECTED" }.ToJsonString())["id"].ToString();
			var expense = TestSetup.Api("expensereports", HttpMethod.Post, new JsonObject { ["status"] = "REJECTED", ["approvalComment"] = "The receipt is missing", ["expenseReportId"] = report,
				["verification"] = new JsonObject { ["classType"] = ReceiptVerification, ["amount"] = 120, ["currency"] = "SEK", ["description"] = "Hotel breakfast" } }.ToJsonString())["id"].ToString();
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 2", "tap fragment_notifications_webview Expense rejected: Hotel breakfast");
			DeleteExpenseOnWeb(expense);
			TestSetup.Api("expensereports/" + report, HttpMethod.Put, new JsonObject { ["delete"] = true }.ToJsonString());

			Assert.Contains("| Expense rejected: Hotel breakfast – The receipt is missing", screens[2]);
			Assert.Contains("page \"Expense report: Trip to Malmö\"", screens[3]);
			Assert.Contains("Hotel breakfast 120.00 SEK REJECTED", screens[3]);
		}

		// More → Messages lists the messages; one opens, and its Back link (the page's bridge) returns to the app.
		[Fact]
		public void MessagesOpenAndGoBack()
		{
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 3", "tap messagesOption", "tap WebView Welcome to Torrolix", "tap WebView Back");

			Assert.Contains("== WebViewActivity \"Messages\"", screens[3]);
			Assert.Contains("link \"Welcome to Torrolix\"", screens[3]);
			Assert.Contains("| Photograph your receipts and turn them into expenses.", screens[4]);
			Assert.Contains("== MainActivity", screens[5]);
		}

		// My purchases is an optional service the person holds no licence for (the licence service grants none): More does not
		// offer it, nor does the add button; the server's page, opened directly, refuses and creates nothing.
		[Fact]
		public void MyPurchasesStaysClosedWithoutALicence()
		{
			// The page is opened directly by its URL, bypassing More, which does not offer it.
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 3", "tap notificationFab",
				"start OpenBankingWebViewActivity expense_preview_url=" + TestSetup.BaseUrl + "/ui/consumer/mypurchases/create?transactionId=ct-1001");

			Assert.Contains("mypurchasesOption LinearLayout (gone)", screens[2]);
			Assert.Contains("item_expense \"New expense\"", screens[3]);
			Assert.DoesNotContain("item_expense_from_purchase", screens[3]);
			Assert.Contains("page \"My purchases needs a licence\"", screens[4]);
			// "?[" skips expenses with no card transaction.
			Assert.DoesNotContain(TestSetup.Api("expenses")["expenseRecords"].AsArray(), e => (string)e["verification"]["cardTransaction"]?["id"] == "ct-1001");
		}

		// Account settings: a new first name, auto tax switched, and a phone number confirmed with the code the server texted;
		// saved, the changes reach the server.
		[Fact]
		public void AccountChangesWithTheSmsCodeReachTheServer()
		{
			var before = TestSetup.Api("me");
			// Lines written by the server process. They are read under a lock on the list, as is
			// done in Code().
			var sms = TestSetup.ServerOutput();
			// Waits for the server's SMS to that number, then takes the last word of the latest
			// such line, so a code sent again wins.
			string Code() { TestSetup.WaitFor(() => { lock (sms) return sms.Any(l => l.Contains("SMS to 070-111 22 33")); }); lock (sms) return sms.Last(l => l.Contains("SMS to 070-111 22 33")).Split(' ').Last(); }
			var device = DeviceHost.NewDevice();
			// The code is only known once the server has texted it, so the step is built at that
			// moment.
			var screens = DeviceHost.RunLive(device, "type webview anna", "item bottomNavigation 3", "tap myProfileOption", "item android:list 0", "type EditText Annika", "dialog positive",
				"item android:list 3", "item android:list 2", "type editNumber 070-111 22 33", "dialog positive", (Func<string>)(() => "type dialog_keyedit_edit " + Code()), "dialog positive", "menu action_save");
			var after = TestSetup.Api("me");
			// Restores the person, since other tests on the shared server expect "Anna Lind" and
			// her old phone and preferences.
			TestSetup.Api("me", HttpMethod.Put, new JsonObject { ["firstName"] = before["firstName"].ToString(), ["mobilePhone"] = before["mobilePhone"].ToString(),
				["mobilePhoneVerified"] = before["mobilePhoneVerified"].GetValue<bool>(), ["preferences"] = before["preferences"].DeepClone() }.ToJsonString());
			Directory.Delete(device, true);

			Assert.Contains("[0] First name | Annika", screens[6]);
			Assert.Contains("dialog \"Enter the verification code you received\"", screens[10]);
			Assert.Contains("usernameTextView TextView \"Annika Lind\"", screens[13]);
			Assert.Equal("Annika", after["firstName"].ToString());
			// Typed as 070-111 22 33, the number comes back from the server as 070-1112233.
			Assert.Equal("070-1112233", after["mobilePhone"].ToString());
			Assert.True(after["mobilePhoneVerified"].GetValue<bool>());
			// Compared with the value before, so the test holds whichever way auto tax started.
			Assert.Equal(!before["preferences"]["calculateTaxAmount"].GetValue<bool>(), after["preferences"]["calculateTaxAmount"].GetValue<bool>());
		}

		// Account settings' checks: a bank account number with other than digits, a malformed IBAN and a wrong SMS code each get the code's message.
		[Fact]
		public void AccountMistakesGetTheCodesMessages()
		{
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 3", "tap myProfileOption", "item android:list 5", "type EditText 12-34", "dialog positive",
				"dialog positive", "item android:list 6", "type dialog_keyedit_edit XX12", "back", "item android:list 2", "dialog positive", "type dialog_keyedit_edit 000000", "dialog positive");

			Assert.Contains("dialog \"Validation failed\": \"The account number is not valid.\"", screens[6]);
			Assert.Contains("validationtext TextView \"The IBAN is not valid.\"", screens[9]);
			// OK stays disabled while the IBAN is not valid.
			Assert.Contains("[positive] \"OK\" (disabled)", screens[9]);
			Assert.Contains("dialog \"Incorrect account information\": \"The activation code you entered is incorrect.\"", screens[14]);
		}

		// Support's mail link goes to the mail app; an additional service asked for on the server's page needs a licence, which
		// is not granted, and the page's way back to the app (the organization page) closes the web screen.
		[Fact]
		public void SupportMailsAndAServiceNeedsALicence()
		{
			var screens = DeviceHost.Run("type webview anna", "item bottomNavigation 3", "tap supportOption", "tap WebView support@torrolix.example", "back",
				"tap additionalServicesOption", "tap WebView Turn on", "tap WebView Back to the app");
			var licences = TestSetup.Api("me/optionalserviceslicenses")["activeOptionalServicesCategories"].ToJsonString();

			Assert.Contains("to another app: Intent { act=android.intent.action.SENDTO dat=mailto:support@torrolix.example }", screens[4]);
			Assert.Contains("page \"My purchases needs a licence\"", screens[7]);
			Assert.Contains("== MainActivity", screens[8]);
			Assert.Equal("[]", licences);
		}

		// A push while the app is on screen is a toast (one without a text only syncs); while it is away, a notification, whose touch
		// opens the app's to-dos through LoginActivity. The device's push token reached the server at sign-in.
		[Fact]
		public void PushShowsAToastOrANotificationThatOpensTheApp()
		{
			// This push has a text; the one before it has none and must only sync, without an
			// error on screens[2].
			const string push = "push {\"text\":\"Your report was approved\",\"targetType\":\"EXPENSE\",\"targetSubType\":\"REPORT_STATUS_APPROVED\",\"targetObjectId\":\"r1\"}";
			var screens = DeviceHost.Run("type webview anna", "push {\"targetType\":\"EXPENSE\",\"targetSubType\":\"REPORT_STATUS_APPROVED\",\"targetObjectId\":\"r1\"}",
				push, "back", push, "tap notification 0");

			Assert.DoesNotContain("error:", screens[2]);
			Assert.Contains("toast: Your report was approved", screens[3]);
			Assert.Contains("(no activity on screen)", screens[4]);
			Assert.Contains("notification [0] \"Approved\": \"Your report was approved\"", screens[5]);
			Assert.Contains("== MainActivity", screens[6]);
			Assert.Contains("page \"To-dos\"", screens[6]);
			Assert.DoesNotContain("notification [0]", screens[6]);
			Assert.Contains("\"pushIdentifier\":\"torrolix-device-token\"", TestSetup.Api("me")["devices"].ToJsonString());
		}

		// When the network comes back the home screen syncs the expenses and shows what was added meanwhile.
		[Fact]
		public void TheNetworkComingBackSyncsTheExpenses()
		{
			var description = "Taxi " + Guid.NewGuid().ToString("N").Substring(0, 6);
			string id = null;
			var device = DeviceHost.NewDevice();
			var screens = DeviceHost.RunLive(device, "type webview anna", (Func<string>)(() => { id = AddExpenseOnWeb(description); return "network off"; }), "network on");
			DeleteExpenseOnWeb(id);
			Directory.Delete(device, true);

			Assert.Contains("(no network)", screens[2]);
			Assert.DoesNotContain(description, screens[2]);
			Assert.DoesNotContain("(no network)", screens[3]);
			Assert.Contains(description + " | ", screens[3]);
		}
	}
}
