using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using APICommon.Common;
using log4net;
using Newtonsoft.Json;

namespace Core
{
    /// <summary>
    /// Converts store prices into the user's currency with exchange rates fetched through
    /// ExchangeRateFetcher, keeps those rates (and when they were fetched) in a file between runs,
    /// and works out the user's country and currency. Without a network every method fails soft:
    /// a price is left unconverted, a location resolves to null.
    /// </summary>
    public static class CurrencyManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string RatesFileName = "exchangerates.json";
        private static readonly object RatesLock = new object();

        /// <summary>
        /// Rates by base currency code: how many units of each other currency one unit of the base buys.
        /// </summary>
        private static Dictionary<string, StoredExchangeRates> _rates = new Dictionary<string, StoredExchangeRates>();
        private static readonly HashSet<string> FailedRefreshes = new HashSet<string>();
        private static string _ratesFolder;

        private static readonly Dictionary<string, string> CurrencySymbols = new Dictionary<string, string>
        {
            { "GBP", "£" },
            { "EUR", "€" },
            { "USD", "$" },
            { "JPY", "¥" },
            { "AUD", "A$" },
            { "CAD", "C$" },
            { "NZD", "NZ$" },
            { "CHF", "CHF " },
            { "SEK", "kr " },
            { "NOK", "kr " },
            { "DKK", "kr " }
        };

        private static readonly Dictionary<string, string> SymbolCurrencies = new Dictionary<string, string>
        {
            { "£", "GBP" },
            { "€", "EUR" },
            { "$", "USD" },
            { "US$", "USD" },
            { "¥", "JPY" },
            { "A$", "AUD" },
            { "AU$", "AUD" },
            { "C$", "CAD" },
            { "CA$", "CAD" },
            { "NZ$", "NZD" },
            { "CHF", "CHF" }
        };

        private static readonly Dictionary<string, string> CountryCurrencies = new Dictionary<string, string>
        {
            { "GB", "GBP" }, { "UK", "GBP" }, { "IM", "GBP" }, { "JE", "GBP" }, { "GG", "GBP" },
            { "US", "USD" }, { "PR", "USD" },
            { "AT", "EUR" }, { "BE", "EUR" }, { "CY", "EUR" }, { "DE", "EUR" }, { "EE", "EUR" },
            { "ES", "EUR" }, { "FI", "EUR" }, { "FR", "EUR" }, { "GR", "EUR" }, { "HR", "EUR" },
            { "IE", "EUR" }, { "IT", "EUR" }, { "LT", "EUR" }, { "LU", "EUR" }, { "LV", "EUR" },
            { "MT", "EUR" }, { "NL", "EUR" }, { "PT", "EUR" }, { "SI", "EUR" }, { "SK", "EUR" },
            { "MC", "EUR" }, { "SM", "EUR" }, { "VA", "EUR" }, { "AD", "EUR" }, { "ME", "EUR" },
            { "JP", "JPY" }, { "AU", "AUD" }, { "CA", "CAD" }, { "NZ", "NZD" }, { "CH", "CHF" },
            { "LI", "CHF" }, { "SE", "SEK" }, { "NO", "NOK" }, { "DK", "DKK" }
        };

        /// <summary>
        /// The currency used for a country with no entry above.
        /// </summary>
        private const string DefaultCurrencyCode = "USD";

        /// <summary>
        /// Loads the rates kept from earlier runs from the folder (the configuration folder when
        /// null) and forgets failed refreshes, so the next conversion tries the network again.
        /// </summary>
        public static void Setup(string ratesFolder)
        {
            lock (RatesLock)
            {
                _ratesFolder = ratesFolder;
                FailedRefreshes.Clear();
                _rates = new Dictionary<string, StoredExchangeRates>();
                var path = GetRatesFilePath();
                try
                {
                    if (File.Exists(path))
                    {
                        _rates = JsonConvert.DeserializeObject<Dictionary<string, StoredExchangeRates>>(File.ReadAllText(path))
                                 ?? new Dictionary<string, StoredExchangeRates>();
                        LogWriter.Debug("Loaded exchange rates for [" + _rates.Count + "] currencies from [" + path + "]");
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed loading exchange rates from [" + path + "]"));
                }
            }
        }

        /// <summary>
        /// Fetches the rates for the currency unless they are fresh (younger than the stale
        /// threshold) or, without force, a fetch for it already failed in this run. True when rates
        /// for the currency are held afterwards.
        /// </summary>
        public static bool RefreshExchangeRates(string currencyCode, bool force)
        {
            if (string.IsNullOrEmpty(currencyCode))
                return false;
            var code = currencyCode.ToUpper();

            lock (RatesLock)
            {
                StoredExchangeRates held;
                var isHeld = _rates.TryGetValue(code, out held);
                if (!force && isHeld && held.LastRefreshed.AddDays(Math.Max(ApplicationLogic.ExchangeRateStaleThesholdDays, 1)) > DateTime.Now)
                    return true;
                if (!force && FailedRefreshes.Contains(code))
                    return isHeld;

                LogWriter.Info("Refreshing exchange rates for [" + code + "]");
                var fetcher = new ExchangeRateFetcher(code.ToLower());
                if (!fetcher.ExchangeRatesExist())
                {
                    LogWriter.Warn("No exchange rates could be fetched for [" + code + "]");
                    FailedRefreshes.Add(code);
                    return isHeld;
                }

                var rates = new Dictionary<string, double>();
                foreach (var otherCode in CurrencySymbols.Keys.Union(_rates.Keys).Where(c => c != code))
                {
                    if (fetcher.ExchangeRateExists(otherCode))
                        rates[otherCode] = fetcher.ExchangeRate(otherCode);
                }

                _rates[code] = new StoredExchangeRates { LastRefreshed = DateTime.Now, Rates = rates };
                FailedRefreshes.Remove(code);
                LogWriter.Info("Refreshed [" + rates.Count + "] exchange rates for [" + code + "]");
                SaveRates();
                return true;
            }
        }

        /// <summary>
        /// When the rates for the currency were last fetched; DateTime.MinValue if never.
        /// </summary>
        public static DateTime ExchangeRatesLastRefreshed(string currencyCode)
        {
            if (string.IsNullOrEmpty(currencyCode))
                return DateTime.MinValue;
            lock (RatesLock)
            {
                StoredExchangeRates held;
                return _rates.TryGetValue(currencyCode.ToUpper(), out held) ? held.LastRefreshed : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Converts the price from one currency into another. With no rate between the two (say, no
        /// network) the price comes back unconverted.
        /// </summary>
        public static double ConvertPriceToCurrency(double price, string fromCurrencyCode, string toCurrencyCode)
        {
            if (string.IsNullOrEmpty(fromCurrencyCode) || string.IsNullOrEmpty(toCurrencyCode))
                return price;
            var from = fromCurrencyCode.ToUpper();
            var to = toCurrencyCode.ToUpper();
            if (from == to)
                return price;

            RefreshExchangeRates(to, false);

            lock (RatesLock)
            {
                StoredExchangeRates held;
                double rate;
                // The rates of the target currency say how many units of the source one unit of
                // the target buys.
                if (_rates.TryGetValue(to, out held) && held.Rates.TryGetValue(from, out rate) && rate > 0.0)
                    return price / rate;

                // Else the rates of the source currency say the reverse.
                if (_rates.TryGetValue(from, out held) && held.Rates.TryGetValue(to, out rate) && rate > 0.0)
                    return price * rate;
            }

            LogWriter.Warn("No exchange rate from [" + from + "] to [" + to + "], price left unconverted");
            return price;
        }

        /// <summary>
        /// The currency codes the user can choose from in the settings.
        /// </summary>
        public static List<string> GetCurrencyCodes()
        {
            return CurrencySymbols.Keys.ToList();
        }

        /// <summary>
        /// The symbol shown before a price in the currency; the code itself if it has none.
        /// </summary>
        public static string GetCurrencySymbol(string currencyCode)
        {
            if (string.IsNullOrEmpty(currencyCode))
                return string.Empty;
            string symbol;
            return CurrencySymbols.TryGetValue(currencyCode.ToUpper(), out symbol) ? symbol : currencyCode.ToUpper() + " ";
        }

        /// <summary>
        /// The currency code for a symbol found in a price (e.g. "£" gives "GBP"), or null when
        /// the symbol is not known.
        /// </summary>
        public static string GetCurrencyCodeFromSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return null;
            var trimmed = symbol.Trim();
            string code;
            if (SymbolCurrencies.TryGetValue(trimmed, out code))
                return code;
            // A price may carry the code itself, e.g. "EUR".
            return CurrencySymbols.ContainsKey(trimmed.ToUpper()) ? trimmed.ToUpper() : null;
        }

        /// <summary>
        /// The country code of the user's external IP address, or null when it can't be found.
        /// </summary>
        public static string ResolveGeoLocation()
        {
            try
            {
                var ipAddress = NetworkHelper.GetExternalIpAddress();
                if (string.IsNullOrEmpty(ipAddress))
                    return null;
                var countryCode = NetworkHelper.ResolveIpAddressToCountryCode(ipAddress.Trim());
                return string.IsNullOrEmpty(countryCode) || countryCode == "-" ? null : countryCode.ToUpper();
            }
            catch (Exception ex)
            {
                LogWriter.Warn(ErrorHandler.ExtractExceptionInfo(ex, "Failed resolving geo location"));
                return null;
            }
        }

        /// <summary>
        /// The currency of the country; USD for a country not listed.
        /// </summary>
        public static string ResolveGeoLocationToCurrency(string geoLocationCountryCode)
        {
            string code;
            if (!string.IsNullOrEmpty(geoLocationCountryCode) && CountryCurrencies.TryGetValue(geoLocationCountryCode.ToUpper(), out code))
                return code;
            return DefaultCurrencyCode;
        }

        private static string GetRatesFilePath()
        {
            return Path.Combine(_ratesFolder ?? ConfigurationHelper.sConfigurationPath ?? string.Empty, RatesFileName);
        }

        /// <summary>
        /// Call with the lock held.
        /// </summary>
        private static void SaveRates()
        {
            var path = GetRatesFilePath();
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(_rates));
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed saving exchange rates to [" + path + "]"));
            }
        }

        internal class StoredExchangeRates
        {
            public DateTime LastRefreshed { get; set; }
            public Dictionary<string, double> Rates { get; set; } = new Dictionary<string, double>();
        }
    }
}
