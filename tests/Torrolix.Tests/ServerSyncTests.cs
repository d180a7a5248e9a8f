using System;
using System.Linq;
using System.Net.Http;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Xunit;

namespace Torrolix.Tests
{
	[Collection("App")]
	public class ServerSyncTests : IClassFixture<FreshServer>
	{
		// What the sign-in page's last step shows: the login JSON the app hands to the core.
		static string SignInPage(string user)
		{
			using var http = new HttpClient();
			return http.GetStringAsync(TestSetup.BaseUrl + "/login/submit?username=" + user).Result;
		}

		/// <summary>
		/// The ServerStarts count at the last sign-in; a different count means the current server
		/// does not know that login.
		/// </summary>
		static int _signedInOn;

		// Signed in on the server stand-in as it runs now (a fresh server knows no earlier sign-in).
		internal static void SignIn()
		{
			TestSetup.StartServer();
			if (!Utilities.LoginInfo.LoggedIn || _signedInOn != TestSetup.ServerStarts)
				Assert.True(Utilities.PostLoginPageFinished("1.0", "14", SignInPage("anna"), "device-1"));
			_signedInOn = TestSetup.ServerStarts;
		}

		[Fact]
		public void SignedInCoreDownloadsPersonOrganizationsAndReceipts()
		{
			SignIn();

			Assert.True(TestSetup.WaitFor(() => CoreFacade.Instance.Person?.Organizations?.Count > 0), "person and organizations synced");
			Assert.Equal("Anna", CoreFacade.Instance.Person.FirstName);
			Assert.True(CoreFacade.Instance.DownloadAsync((int)UpdateType.Receipts).Wait(20000));
			Assert.True(CoreFacade.Instance.GetReceiptCount() > 0);
		}
	
		[Fact]
		public void ReceiptMadeOnTheClientIsUploadedToTheServer()
		{
			SignIn();
			var receipt = new Receipt { StoreName = "Corner Kiosk", Description = "Newspaper", Amount = 39, Currency = "SEK", PurchaseDateTime = DateTime.Today };

			CoreFacade.Instance.AddReceipt(receipt);

			// Api reads with its own session and gives null when refused, so the comparison with
			// true keeps polling.
			Assert.True(TestSetup.WaitFor(() => TestSetup.Api("receipts/" + receipt.Id)?.ToJsonString().Contains("Corner Kiosk") == true), "the server holds the receipt");
		}

		[Fact]
		public void RequestWithoutAValidTokenRaisesUnauthorizedAccess()
		{
			SignIn();
			var token = Utilities.LoginInfo.AuthenticationToken;
			bool unauthorized = false;
			EventHandler handler = (s, e) => unauthorized = true;
			Utilities.UnauthorizedAccess += handler;
			try
			{
				Utilities.LoginInfo.AuthenticationToken = "not-a-token";
				CoreFacade.Instance.DownloadAsync((int)UpdateType.Receipts).Wait(20000);
				Assert.True(unauthorized);
			}
			finally
			{
				Utilities.UnauthorizedAccess -= handler;
				// SignIn checks only LoggedIn, so without restoring the token later tests would
				// keep the bad one.
				Utilities.LoginInfo.AuthenticationToken = token;
			}
		}
	}
}
