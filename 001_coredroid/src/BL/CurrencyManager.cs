/*
 * Looks up an exchange rate for a currency pair on a date. Callers get an ICurrencyManager from
 * the factory, whose static constructor creates one CurrencyManagerImpl. That instance forwards to
 * the static CurrencyManager, which builds a new CurrencyParser for each call and returns its
 * ExchangeRate.
 */
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
	public class ExchangeRate : IRemoteObject
	{
		/// <summary>
		/// Discards assigned values and returns a constant.
		/// </summary>
		public string Id { get { return ""; } set { } }

		[JsonProperty("sourceCurrency")]
		public string SourceCurrency { get; set; }

		[JsonProperty("destinationCurrency")]
		public string DestinationCurrency { get; set; }

		/// <summary>
		/// Rate and Date are nullable, so a response that lacks them leaves null rather than zero
		/// or a default date.
		/// </summary>
		[JsonProperty("exchangeRate")]
		public double? Rate { get; set; }

		[JsonProperty("date")]
		public DateTime? Date { get; set; }
	}

	class CurrencyManagerFactory
	{
		static CurrencyManagerFactory()
		{
			_manager = new CurrencyManagerImpl();
		}

		private static ICurrencyManager _manager;

		public static ICurrencyManager GetManager()
		{
			return _manager;
		}
	}

	class CurrencyManagerImpl : ICurrencyManager
	{
		public async Task<ExchangeRate> GetExchangeRate(string source, string destination, DateTime date)
		{
			return await CurrencyManager.GetExchangeRate(source, destination, date);
		}
	}

	class CurrencyManagerImplMock : ICurrencyManager
	{
		public Task<ExchangeRate> GetExchangeRate(string source, string destination, DateTime date)
		{
			throw new NotImplementedException();
		}
	}

	static class CurrencyManager
	{
		public static async Task<ExchangeRate> GetExchangeRate(string source, string destination, DateTime date)
		{
			var parser = new CurrencyParser();
			var exchangeResult = await parser.GetExchangeRate(source, destination, date);
			return exchangeResult;
		}
	}
}
