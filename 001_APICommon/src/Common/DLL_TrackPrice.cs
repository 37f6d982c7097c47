using System;

namespace APICommon.Common
{
    /// <summary>
    /// One price of a track at one store (Source is the datasource name) in one format.
    /// </summary>
    [Serializable]
    public class DLL_TrackPrice
    {
        public string Source { get; set; }

        public string Currency { get; set; }

        public double Price { get; set; }

        public string Format { get; set; }

        public string CatNumber { get; set; }

        public DLL_TrackPrice()
        {
        }

        public DLL_TrackPrice(string source, string currency, double price, string format, string catNumber)
        {
            Source = source;
            Currency = currency;
            Price = price;
            Format = format;
            CatNumber = catNumber;
        }
    }
}
