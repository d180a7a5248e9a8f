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
	// The screens no other screen starts, opened through the host's `start` and driven to their results.
	// Each test works on objects of its own on the shared server, or only reads the seeded ones.
	[Collection("App")]
	public class OrphanScreenTests : IClassFixture<FreshServer>
	{
		/// <summary>
		/// Each receipt is 54 SEK, dated now, and NORMAL, so the receipt box shows it.
		/// </summary>
		static string NewReceipt(string store, string description) =>
			TestSetup.Api("receipts", HttpMethod.Post, $"{{\"storeName\":\"{store}\",\"description\":\"{description}\",\"amount\":54,\"currency\":\"SEK\",\"purchaseDate\":\"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'}\",\"status\":\"NORMAL\"}}")["id"].ToString();

		[Fact]
		public void ReceiptBoxListsSearchesAndDeletesReceipts()
		{
			var id = NewReceipt("Bakery Nord", "Buns for the team");
			// "wait 2" comes before the filtered list is read.
			var screens = DeviceHost.Run("type webview anna", "start ReceiptBoxFragment", "type search_text buns", "wait 2",
				"check android:list 0", "menu action_delete", "dialog positive");

			Assert.Contains("== FragmentHost \"Receipt box\"", screens[2]);
			Assert.Contains("Bakery Nord | Buns for the team", screens[2]);
			Assert.Contains("SJ | Train ticket Uppsala", screens[2]);
			Assert.Contains("Bakery Nord", screens[4]);
			Assert.DoesNotContain("SJ | Train ticket Uppsala", screens[4]);
			Assert.DoesNotContain("Bakery Nord", screens[7]);
			// A deleted receipt stays on the server with status DELETED.
			Assert.Equal("DELETED", TestSetup.Api("receipts/" + id)["status"].ToString());
		}

		// A new tag's name starting "Aa" puts it first in the private group, row 4 (under PROJECTS, Apollo, Zephyr, PRIVATE); Travel is row 5
		// once it is gone again.
		[Fact]
		public void TagsAreCreatedRenamedDeletedAndPutOnReceipts()
		{
			var id = NewReceipt("Kiosk Syd", "Newspaper");
			var name = Guid.NewGuid().ToString("N").Substring(0, 6);
			// The new tag is row 4 both after creation and after renaming to "Ab…", and is checked
			// and deleted from there. Row 5 in the receipt's tag picker is Travel.
			var screens = DeviceHost.Run("type webview anna", "start TagListActivity param_taglist_context=0", "menu menu_item_with_save_add_tag",
				"type dialog_keyedit_edit Aa" + name, "dialog positive", "item android:list 4 editIcon", "type dialog_keyedit_edit Ab" + name, "dialog positive",
				"check android:list 4", "menu menu_item_tags_action_delete", "dialog positive", "back",
				"start ReceiptBoxFragment", "check android:list 0", "menu action_tags", "item android:list 5", "menu menu_item_with_save_save");

			Assert.Contains("[4] Aa" + name, screens[5]);
			Assert.Contains("[4] Ab" + name, screens[8]);
			Assert.DoesNotContain("Ab" + name, screens[11]);
			Assert.Contains("[0] Kiosk Syd", screens[13]);
			Assert.Contains("[5] Travel", screens[15]);
			// The early changedSince makes deleted tags listed as well.
			var tag = TestSetup.Api("tags?changedSince=2000-01-01T00:00:00Z")["tags"].AsArray().Single(t => t["name"].ToString() == "Ab" + name);
			Assert.Equal("DELETED", tag["status"].ToString());
			Assert.Contains("tag-travel", TestSetup.Api("receipts/" + id)["tagGroups"].ToJsonString());
		}

		// Travel is row 5 of the tag list (PROJECTS, Apollo, Zephyr, PRIVATE, Private, Travel).
		[Fact]
		public void StoresAreListedSearchedByLocationOpenedAndCreatedWithTags()
		{
			var name = "Deli" + Guid.NewGuid().ToString("N").Substring(0, 6);
			// The device's location comes from this variable, which is cleared in finally so no
			// other test sees it.
			Environment.SetEnvironmentVariable("TORROLIX_LOCATION", "59.3326,18.0649");
			string[] screens;
			try
			{
				screens = DeviceHost.Run("type webview anna", "start SelectStoresActivity param_store_standalone=true", "item android:list 2", "back",
					"tap editText_search", "type searchView Stockholm", "type searchView " + name, "item android:list 0 iv_create_store_subject_bg",
					"type store_city Uppsala", "tap store_tags", "item android:list 5", "menu menu_item_with_save_save", "tap store_save");
			}
			finally { Environment.SetEnvironmentVariable("TORROLIX_LOCATION", null); }

			Assert.Contains("[1] MY STORES", screens[2]);
			// The store's name is read from row 2 of the list and expected as the title of the
			// screen it opens.
			Assert.Contains("== StoreOverviewActivity \"" + Regex.Match(screens[2], @"\[2\] ([^|]+?) \|").Groups[1].Value + "\"", screens[3]);
			// The distance is measured from the location set above.
			Assert.Contains("SJ | Centralplan 15 111 20 Stockholm | 439 m", screens[6]);
			Assert.DoesNotContain("Circle K", screens[6]);
			Assert.Contains("[5] Travel", screens[11]);
			Assert.Contains("== StoreSearchActivity", screens[13]);
			var store = TestSetup.Api("stores")["stores"].AsArray().Single(s => s["name"].ToString() == name);
			Assert.Equal("Uppsala", store["address"]["city"].ToString());
			Assert.Contains("tag-travel", store["defaultGroups"].ToJsonString());
		}

		[Fact]
		public void OffersAreListedAndOneOpens()
		{
			var screens = DeviceHost.Run("type webview anna", "start OfferListFragment", "item android:list 2");

			Assert.Contains("== FragmentHost \"Offers\"", screens[2]);
			Assert.Contains("[2] ", screens[2]);
			Assert.Contains("Free coffee", screens[2]);
			Assert.Contains("== WebViewActivity", screens[3]);
			Assert.Contains("page \"Free coffee\"", screens[3]);
		}

		// The receipt picker hands back the receipt chosen, the identification code shows the server's picture of it, the grid category
		// picker hands back the category chosen, and the content view shows an attachment kept on the device and shares it.
		[Fact]
		public void PickerIdentificationCodeCategoryGridAndContentView()
		{
			var device = DeviceHost.NewDevice();
			var screens = DeviceHost.RunOn(device, "type webview anna", "start ReceiptPickerActivity", "type searchview train", "wait 2", "item popovertextview 0",
				"start UserIdentificationCodeActivity", "back",
				"start ExpenseCategoryActivity param_organization_id=acme0000000000000000000000000001 param_return_category=true", "tap categoryItemLabel Meals");
			// A receipt photo kept on the device (as the receipt screen stores one before it is uploaded): a JPEG's frame header (16 x 16).
			var jpeg = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0, 4, 0x68, 0x69, 0xFF, 0xC0, 0, 0x11, 8, 0, 16, 0, 16, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1, 0xFF, 0xD9 });
			using (var db = new SQLite.SQLiteConnection(Path.Combine(device, "Documents", "SparaKvittotDbProd.db3")))
				db.Execute("insert into Content (ContentType, Data, Type, ReceiptId, PersonId, ReceiptVerificationId, IsCustomerCreated, [Delete], IsChanged) values ('image/jpeg', ?, 0, 1, 0, 0, 1, 0, 1)", jpeg);
			var content = DeviceHost.RunOn(device, "start ContentViewActivity", "tap ImageView");
			Directory.Delete(device, true);

			Assert.Contains("ICA Nära Centrum", screens[2]);
			Assert.Contains("[0] SJ", screens[4]);
			Assert.DoesNotContain("ICA Nära Centrum", screens[4]);
			Assert.Contains("result of ReceiptPickerActivity: Ok param_receipt_id=receipt-seed-2", screens[5]);
			// The height is fixed at 60; the width may be any number.
			Assert.Matches("imgUserIdentificationCode ImageView picture \\d+x60", screens[6]);
			Assert.Contains("categoryItemLabel TextView \"Meals\"", screens[8]);
			Assert.Contains("result of ExpenseCategoryActivity: Ok param_account_number_selected=acc-5831 param_tax_account_number_selected=acc-2641 param_category_id=cat-meals", screens[9]);
			Assert.Contains("ImageView picture 16x16", content[1]);
			Assert.Contains("to another app: Intent { act=android.intent.action.CHOOSER }", content[2]);
		}

		// A tag name the private group already has (in any case) is refused with the code's message, and the name dialog stays.
		[Fact]
		public void ExistingTagNameShowsTheCodesMessage()
		{
			var screens = DeviceHost.Run("type webview anna", "start TagListActivity param_taglist_context=0", "menu menu_item_with_save_add_tag",
				"type dialog_keyedit_edit travel", "dialog positive");

			Assert.Contains("toast: A tag with that name already exists.", screens[5]);
			Assert.Contains("dialog \"Tag name\"", screens[5]);
			// Exactly one tag named "travel", in any case, so the refused name made nothing.
			Assert.Single(TestSetup.Api("tags")["tags"].AsArray(), t => t["name"].ToString().ToLower() == "travel");
		}
	}
}
