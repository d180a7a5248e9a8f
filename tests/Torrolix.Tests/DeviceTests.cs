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
			// screens[1] follows typing the name, and screens[2] follows the tap on New receipt.
			var screens = DeviceHost.Run("type webview anna", "tap newReceiptButton");

			Assert.Contains("== LoginActivity", screens[0]);
			// The empty username shows the form as first loaded, before anything is typed.
			Assert.Contains("form GET " + TestSetup.BaseUrl + "/login/submit: username=\"\"", screens[0]);
			Assert.Contains("== MainActivity", screens[1]);
			Assert.Contains("newReceiptButton Button \"New receipt\"", screens[1]);
			Assert.Contains("== ReceiptActivity \"Receipt\"", screens[2]);
		}

		// More → Log out clears the login: the next start of the app shows the sign-in page again.
		[Fact]
		public void LoggingOutReturnsToTheSignInPage()
		{
			var device = DeviceHost.NewDevice();
			// screens[3] is the screen after tapping logoutOption.
			var screens = DeviceHost.RunOn(device, "type webview anna", "item bottomNavigation 3", "tap logoutOption");
			// With no commands, the restart gives only its start screen, [0].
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
			// The token is read from the app's own database in the device folder, as the first run
			// left it.
			using (var db = new SQLite.SQLiteConnection(System.IO.Path.Combine(device, "Documents", "SparaKvittotDbProd.db3")))
			using (var http = new System.Net.Http.HttpClient())
				http.GetStringAsync(TestSetup.BaseUrl + "/logout?authenticationToken=" + db.ExecuteScalar<string>("select AuthenticationToken from LoginInfo")).Wait();
			// The assertion is on [0], so the app must go back to sign-in by itself, with no
			// command sent.
			var screens = DeviceHost.RunOn(device);
			System.IO.Directory.Delete(device, true);

			Assert.Contains("== LoginActivity", screens[0]);
		}
	}
}
