/*
 * Builds a table of exchange rates for one base currency from a currency-rate RSS feed, which it
 * fetches and parses once in the constructor. Each feed item's title gives a three-letter code and
 * its description gives a rate. A pair is stored, keyed in upper case, only when it has both a
 * code and a positive rate. The query methods only read that dictionary and never fetch again, so
 * a failed download leaves a fetcher that reports no rates instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using APICommon;
using APICommon.Common;
using log4net;

namespace Core
{
    public class ExchangeRateFetcher
    {
        protected static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The feed's URL, %COUNTRYCODE% standing for the base currency; set from the program's settings at startup.
        /// </summary>
        public static string BaseFeedURL = "http://%COUNTRYCODE%.fxexchangerate.com/rss.xml";
        /// <summary>
        /// Keys are upper-case currency codes, so every lookup upper-cases its argument too. If a
        /// code appears twice in the feed, its last rate is kept.
        /// </summary>
        private readonly Dictionary<string, double> _rates = new Dictionary<string, double>();

        public ExchangeRateFetcher(string sourceCountryCode)
        {
            // The code replaces the placeholder exactly as given, with no change of case and no
            // encoding.
            string feedURL = BaseFeedURL.Replace("%COUNTRYCODE%", sourceCountryCode);

            LogWriter.Debug("Refreshing rates for [" + sourceCountryCode + "] from [" + feedURL + "]");

            System.Xml.XmlNodeList exchangeRates = null;
           
            // A failure in either the download or the XML parsing is logged and swallowed.
            // exchangeRates then stays null, the loop below is skipped, and the dictionary stays
            // empty.
            try
            {
                string content = NetworkHelper.GetContentFromURL(feedURL, ConfigurationHelper.TimeoutSeconds_ExchangeRates);
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                // With no resolver, the parser will not fetch any external DTD or entity that the
                // feed refers to.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(content);
                exchangeRates = xmlDocument.SelectNodes(".//item");
            }
            catch (Exception ex)
            {
                LogWriter.Error(ErrorHandler.ExtractExceptionInfo(ex, "Failed extracting exchange rates for Code[" + sourceCountryCode + "] from Url[" + feedURL + "]"));
            }

            if (exchangeRates != null)
            {
                foreach (System.Xml.XmlNode item in exchangeRates)
                {
                    string countryCode = "";
                    double countryRate = 0.0D;

                    System.Xml.XmlNode title = item.SelectSingleNode("title");
                    if (title != null)
                    {
                        string rawTitle = title.InnerText;
                        if (!string.IsNullOrEmpty(rawTitle))
                        {
                            // Example: "Base (EUR)" is cut after the last "(" to give "EUR)", and
                            // removing ")" leaves "EUR", which is three characters long and is
                            // kept. A title with no "(" is used whole once ")" is removed. Any
                            // result that is not exactly three characters leaves the code empty.
                            int rawTitleEndPos = rawTitle.LastIndexOf("(", StringComparison.Ordinal);
                            if (rawTitleEndPos > -1)
                            {
                                rawTitle = rawTitle.Substring(rawTitleEndPos + 1);
                            }
                            rawTitle = rawTitle.Replace(")", "");
                            if (rawTitle.Length == 3)
                            {
                                countryCode = rawTitle;
                            }
                        }
                    }

                    System.Xml.XmlNode description = item.SelectSingleNode("description");
                    if (description != null)
                    {
                        string rawDescription = description.InnerText;
                        if (!string.IsNullOrEmpty(rawDescription))
                        {
                            // Example: "1 GBP = 1.1650 EUR" becomes "1.1650 EUR" after the "=" and
                            // trimming. Cutting at the first space gives "1.1650", which the
                            // invariant culture parses as 1.165.
                            int rawDescStartPos = rawDescription.IndexOf("=", StringComparison.Ordinal);
                            if (rawDescStartPos > -1)
                            {
                                rawDescription = rawDescription.Substring(rawDescStartPos + 1).Trim();
                            }
                            int rawDescEndPosn = rawDescription.IndexOf(" ", StringComparison.Ordinal);
                            if (rawDescEndPosn > -1)
                            {
                                rawDescription = rawDescription.Substring(0, rawDescEndPosn);
                            }

                            // A number that can't be parsed becomes 0. The positive-rate test
                            // below then rejects it, so the item is dropped without a log entry.
                            try
                            {
                                countryRate = double.Parse(rawDescription, CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                countryRate = 0.0D;
                            }

                            if (!string.IsNullOrEmpty(countryCode) && countryRate > 0.0D)
                            {
                                if (_rates.ContainsKey(countryCode.ToUpper()))
                                {
                                    _rates[countryCode.ToUpper()] = countryRate;
                                }
                                else
                                {
                                    _rates.Add(countryCode.ToUpper(), countryRate);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tests membership without regard to case. Call it before ExchangeRate, because the
        /// dictionary indexer throws KeyNotFoundException for a missing code.
        /// </summary>
        public bool ExchangeRateExists(string countryCode)
        {
            return _rates.ContainsKey(countryCode.ToUpper());
        }

        public double ExchangeRate(string countryCode)
        {
            return _rates[countryCode.ToUpper()];
        }

        public bool ExchangeRatesExist()
        {
            return _rates.Count > 0;
        }

        /// <summary>
        /// Returns false at the first code that is missing; an empty list returns true.
        /// </summary>
        public bool AllExchangeRatesExist(List<string> countryCodes)
        {
            foreach (string countryCode in countryCodes)
            {
                if (!_rates.ContainsKey(countryCode.ToUpper()))
                {
                    return false;
                }
            }

            return true;
        }

        public int ExchangeRateCount()
        {
            return _rates.Count;
        }
    }
}
