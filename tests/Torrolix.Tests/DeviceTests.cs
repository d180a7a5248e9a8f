using Xunit;

namespace Torrolix.Tests
{
	// The app's own screens driven through the host's commands.
	[Collection("App")]
	public class DeviceTests : IClassFixture<FreshServer>
	{
		// The launcher's LoginActivity shows the server's sign-in page; a user name typed into its form signs in and the home screen comes.
		[Fact]
		public void SigningInOnTheSignInPageOpensTheHomeScreen()
		{
			var screens = DeviceHost.Run("type webview anna", "tap newReceiptButton");

			Assert.Contains("== LoginActivity", screens[0]);
			Assert.Contains("form GET " + TestSetup.BaseUrl + "/login/submit: username=\"\"", screens[0]);
			Assert.Contains("== MainActivity", screens[1]);
			Assert.Contains("newReceiptButton Button \"New receipt\"", screens[1]);
			Assert.Contains("== ReceiptActivity \"Receipt\"", screens[2]);
		}

		// The home screen's feed comes from the sync on worker threads and reaches the views through the UI thread; a view touched
		// from another thread would throw, as on Android.
		[Fact]
		public void BackgroundSyncReachesTheScreenThroughTheUiThread()
		{
			var screens = DeviceHost.Run("type webview anna");

			Assert.Contains("New travel policy", screens[1]);
			Assert.DoesNotContain("error:", screens[1]);
			Assert.DoesNotContain("crashed", screens[1]);
		}

		// The camera activity's result (the photo) goes to the receipt screen that asked for it, which shows the picture.
		[Fact]
		public void ThePhotoTakenComesBackToTheReceiptScreen()
		{
			// A JPEG's frame header (16 x 16) is all the camera stand-in reads of a picture.
			var photo = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".jpg");
			System.IO.File.WriteAllBytes(photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0, 4, 0x68, 0x69, 0xFF, 0xC0, 0, 0x11, 8, 0, 16, 0, 16, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1, 0xFF, 0xD9 });
			var screens = DeviceHost.Run("type webview anna", "tap newReceiptButton", "dialog positive", "photo " + photo, "tap btnSnap", "photo " + photo);
			System.IO.File.Delete(photo);

			Assert.Contains("== TakePhotoOpenCVActivity", screens[3]);
			Assert.Contains("== ReceiptActivity", screens[6]);
			Assert.Matches("receipt_webView WebView\\s+page file://\\S+\\.jpg", screens[6]);
			Assert.Contains("toast:     Analysing receipt...", screens[6]);
		}

		// Back closes the open dialog first; the next back leaves the activity.
		[Fact]
		public void BackClosesTheDialogBeforeTheActivity()
		{
			var screens = DeviceHost.Run("type webview anna", "tap newReceiptButton", "back", "back");

			Assert.Contains("dialog \"News\"", screens[2]);
			Assert.Contains("== ReceiptActivity", screens[3]);
			Assert.DoesNotContain("dialog \"News\"", screens[3]);
			Assert.Contains("== MainActivity", screens[4]);
		}
	
		// More → Log out clears the login: the next start of the app shows the sign-in page again.
		[Fact]
		public void LoggingOutReturnsToTheSignInPage()
		{
			var device = DeviceHost.NewDevice();
			var screens = DeviceHost.RunOn(device, "type webview anna", "item bottomNavigation 3", "tap logoutOption");
			var restart = DeviceHost.RunOn(device);
			System.IO.Directory.Delete(device, true);

			Assert.Contains("== LoginActivity", screens[3]);
			Assert.Contains("page \"Sign in\"", restart[0]);
		}

		// A session the server no longer knows (401) sends the app back to the sign-in page at its next sync.
		[Fact]
		public void EndedSessionSendsTheAppBackToSignIn()
		{
			var device = DeviceHost.NewDevice();
			DeviceHost.RunOn(device, "type webview anna");
			using (var db = new SQLite.SQLiteConnection(System.IO.Path.Combine(device, "Documents", "SparaKvittotDbProd.db3")))
			using (var http = new System.Net.Http.HttpClient())
				http.GetStringAsync(TestSetup.BaseUrl + "/logout?authenticationToken=" + db.ExecuteScalar<string>("select AuthenticationToken from LoginInfo")).Wait();
			var screens = DeviceHost.RunOn(device);
			System.IO.Directory.Delete(device, true);

			Assert.Contains("== LoginActivity", screens[0]);
		}
	}
}
