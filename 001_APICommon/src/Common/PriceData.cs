using System;

namespace APICommon.Common
{
    /// <summary>
    /// A price read from a store before it is attached to a track: amount, the currency symbol
    /// found in the text, the currency code, the format it buys and the store's catalogue number.
    /// </summary>
    [Serializable]
    public class PriceData
    {
        public double Price { get; set; }

        public string CurrencyIndicator { get; set; }

        public string CurrencyCode { get; set; }

        public string Format { get; set; }

        public string CatNumber { get; set; }

        public PriceData()
        {
        }

        public PriceData(double price, string currencyIndicator, string currencyCode, string format, string catNumber)
        {
            Price = price;
            CurrencyIndicator = currencyIndicator;
            CurrencyCode = currencyCode;
            Format = format;
            CatNumber = catNumber;
        }

        /// <summary>
        /// A copy of another price, to be changed without touching the original.
        /// </summary>
        public PriceData(PriceData source)
            : this(source.Price, source.CurrencyIndicator, source.CurrencyCode, source.Format, source.CatNumber)
        {
        }
    }
}
