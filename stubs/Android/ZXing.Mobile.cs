// Stand-in for ZXing.Mobile (the barcode scanner: the code is the one the host types).
using System.Threading.Tasks;
using Android.Host;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanner : Java.Lang.Object
	{
		public MobileBarcodeScanner() { }
		public string CancelButtonText { get; set; }
		public string FlashButtonText { get; set; }
		public string TopText { get; set; }
		public bool UseCustomOverlay { get; set; }
		// Waits for the host: a code gives a result, a cancel (null) gives none.
		public Task<ZXing.Result> Scan()
		{
			var done = new TaskCompletionSource<ZXing.Result>(TaskCreationOptions.RunContinuationsAsynchronously);
			Device.PendingScan = text => done.TrySetResult(text == null ? null : new ZXing.Result(text, null, null, BarcodeFormat.QR_CODE));
			return done.Task;
		}
	}
}
