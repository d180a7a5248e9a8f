/*
 * Requests one exchange rate for a currency pair and date from the current target's API and
 * returns the parsed result; the ExchangeRate and Exception properties are left untouched.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core.SAL
{
	public class CurrencyParser
	{
		public CurrencyParser ()
		{
		}

		public ExchangeRate ExchangeRate {get;set;}
		public Exception Exception {get;set;}

		public async Task<ExchangeRate> GetExchangeRate (string source, string destination, DateTime date)
		{
			RemoteParser<BL.ExchangeRate, BL.ExchangeRate> parser = new RemoteParser<BL.ExchangeRate, BL.ExchangeRate> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			dict.Add ("sourceCurrency", source);
			dict.Add ("destinationCurrency", destination);
			// Converts to UTC first, so a local 14:30 at UTC+2 is sent as 12:30:00Z.
			dict.Add ("date", DateTime.SpecifyKind(date.ToUniversalTime(), DateTimeKind.Utc).ToString ("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
			var t = parser.DoGet ("mobile/data/exchangeRate", dict);
			await t;
			return t.Result;
		}
	}
}
