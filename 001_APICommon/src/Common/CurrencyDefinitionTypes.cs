namespace APICommon.Common
{
    /// <summary>
    /// Where a store's currency comes from (see TrackDatasource.GetCurrencyCode).
    /// </summary>
    public enum CurrencyDefinitionTypes
    {
        FixedValue,

        FixedValueConvertedForTax,

        UserDefined,

        Geolocation
    }
}
