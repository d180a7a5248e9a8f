using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using com.torrolix.mobile.core;
using Xunit;

namespace Torrolix.Tests
{
	// A receipt of the receipt box handed over and taken back through its options menu; connecting a receipt by code.
	[Collection("App")]
	public class ReceiptHandOverAndCodeTests : IClassFixture<FreshServer>
	{
		[Fact]
		public void ReceiptIsHandedOverAndTakenBack()
		{
			JsonNode handedOver = null;
			var device = DeviceHost.NewDevice();
			// The Func step reads the receipt while it is handed over, before the cancel changes
			// it back.
			var screens = DeviceHost.RunLive(device, "type webview anna", "start ReceiptBoxFragment", "item android:list Coffee and sandwiches",
				"tap moreOptionsWhite", "menu action_Share", "type editValue1 bob@example.com", "type editValue2 For your report", "dialog positive",
				(Func<string>)(() => { handedOver = TestSetup.Api("receipts/receipt-seed-1"); return "item android:list Coffee and sandwiches"; }),
				"tap moreOptionsWhite", "menu action_CancelHandOverReceipt", "dialog positive", "item android:list Coffee and sandwiches", "tap moreOptionsWhite");

			Assert.Contains("dialog \"Add recipient\"", screens[5]);
			Assert.Equal("TRANSFER", (string)handedOver["status"]);
			Assert.Equal("bob@example.com", (string)handedOver["transfer"]["recipientEmail"]);
			Assert.Contains("action_CancelHandOverReceipt \"Cancel hand-over\"", screens[10]);
			Assert.DoesNotContain("action_Share", screens[10]);
			Assert.Contains("action_Share \"Share\"", screens[14]);
			Assert.Equal("NORMAL", (string)TestSetup.Api("receipts/receipt-seed-1")["status"]);
			// No screen of the run shows an error or a crash.
			Assert.DoesNotContain(screens, s => s.Contains("error:") || s.Contains("crashed"));
		}

		// The store's code SJ-4711 connects its receipt only with the receipt's amount: without it the core asks for the amount.
		[Fact]
		public void ReceiptCodeNeedingAnAmountAsksForIt()
		{
			// Signs the core in directly; no device is involved.
			ServerSyncTests.SignIn();

			// Wait() wraps the failure in an AggregateException, and the ArgumentException is its
			// inner exception.
			var asked = Assert.Throws<AggregateException>(() => CoreFacade.Instance.AddReceipt("SJ-4711").Wait()).InnerException;
			// With the amount (795) the same code connects the receipt.
			var receipt = CoreFacade.Instance.AddReceipt("SJ-4711", 795).Result;

			Assert.Equal("amount", Assert.IsType<ArgumentException>(asked).ParamName);
			Assert.Equal("receipt-sj-4711", receipt.Id);
		}
	}
}
