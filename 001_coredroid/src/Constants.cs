using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core
{
	public class Constants
	{
		// Set from the device's language by the app (MainActivity); English until then.
		public static string DEVICE_LANG = "en_GB";
		public static string TWO_LETTER_DEVICE_LANG = "en";

		// The server's food benefit form.
		public static string FOOD_BENEFIT_URL => AppTargetSelector.Instance.CurrentTarget.BaseURL + "/ui/consumer/foodbenefit";

		// Sync jobs by the situation that asks for them; the values are what CoreFacade.Sync takes.
		public enum SyncMode
		{
			/// <summary>
			/// Takes its value from UpdateType.CardTransactions, so it changes whenever that member
			/// does.
			/// </summary>
			RunningAsOpenBanking = UpdateType.CardTransactions
		}
	}
}
