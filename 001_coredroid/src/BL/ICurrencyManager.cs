/*
 * Asynchronously fetches the exchange rate from a source to a destination on a date.
 */
using System;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    public interface ICurrencyManager
    {
        Task<ExchangeRate> GetExchangeRate(string source, string destination, DateTime date);
    }
}
