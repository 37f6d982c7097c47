namespace Core
{
    /// <summary>
    /// How a filter's value is compared with the track's field, ignoring case: the whole field
    /// equals it, or the field contains it (so following "Artist" also catches "Artist &amp; Other").
    /// </summary>
    public enum FilterType
    {
        OneWhereEquals,
        OneWhichContains
    }
}
