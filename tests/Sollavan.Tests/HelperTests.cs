/*
 * Unit tests for static helpers: StringHelper reads dates and prices from loose text, and
 * TrackComparisonManager splits artist strings, compares tracks and matches searches. Each test
 * calls the helpers directly with literal inputs, with no shared state and no order between tests.
 */
using System;
using APICommon.Common;
using APICommon.TrackComparison;
using Xunit;

namespace Sollavan.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Every built track shares genre, release date and URLs, so comparisons differ only in
        /// title, artist and label.
        /// </summary>
        private static DLL_Track Track(string title, string artist, string label = "Label")
        {
            return new DLL_Track(title, artist, "", label, new[] { "House" }, new DateTime(2018, 8, 15), "http://store/preview.mp3", "http://store/cover.jpg");
        }

        [Theory]
        [InlineData("2018-08-15")]
        [InlineData("2018-08-15T23:30:00Z")]
        [InlineData("15/08/2018")]
        [InlineData("15 Aug 2018")]
        [InlineData("August 15, 2018")]
        public void ReleaseDatesInTheUsualLayoutsAreRead(string raw)
        {
            // Only .Date is compared, so inputs that carry a time of day still pass as long as
            // they name the right day.
            Assert.Equal(new DateTime(2018, 8, 15), StringHelper.ConvertStringToDate(raw).Date);
        }

        [Fact]
        public void UnreadableDatesGiveMinValue()
        {
            Assert.Equal(DateTime.MinValue, StringHelper.ConvertStringToDate("coming soon"));
            // An explicit format reads the text month-first. The same kind of text in a layout
            // that does not fit the format gives DateTime.MinValue instead of a guess.
            Assert.Equal(new DateTime(2018, 8, 5), StringHelper.ConvertStringToDateUsingFormat("08/05/2018", "MM/dd/yyyy"));
            Assert.Equal(DateTime.MinValue, StringHelper.ConvertStringToDateUsingFormat("2018-08-05", "dd/MM/yyyy"));
        }

        [Theory]
        [InlineData("£1.49", 1.49, "£")]
        [InlineData("1,49 €", 1.49, "€")]
        [InlineData("EUR 1,299.00", 1299.00, "EUR")]
        [InlineData("Price: $0.99", 0.99, "$")]
        public void PricesAreSplitIntoAmountAndCurrencyIndicator(string raw, double price, string indicator)
        {
            // The indicator is kept as written: a symbol or a code, before or after the amount. A
            // comma is read as the decimal point in "1,49 €" but as a thousands separator in
            // "1,299.00".
            var parsed = StringHelper.ParsePriceDataFromString(raw);
            // Compared to three decimal places, because the price is a double.
            Assert.Equal(price, parsed.Price, 3);
            Assert.Equal(indicator, parsed.CurrencyIndicator);
        }

        [Fact]
        public void MultiArtistStringsAreSplitAndComparedInAnyOrder()
        {
            // "&", "feat." and "," all separate artists, and the names come back trimmed in their
            // written order.
            Assert.Equal(new[] { "Artist A", "Artist B", "Artist C" }, TrackComparisonManager.GetListOfArtistsFromString("Artist A & Artist B feat. Artist C"));
            Assert.True(TrackComparisonManager.ArtistStringHasMultipleArtists("Artist A, Artist B"));
            Assert.False(TrackComparisonManager.ArtistStringHasMultipleArtists("Artist A"));
            // The artist sets match whatever their order or letter case. A set missing one artist
            // does not match.
            Assert.True(TrackComparisonManager.CompareArtists("Artist A & Artist B", "artist b, ARTIST A"));
            Assert.False(TrackComparisonManager.CompareArtists("Artist A & Artist B", "Artist A"));
        }

        [Fact]
        public void CompareTracksTreatsOriginalMixAsTheTrackButKeepsOtherMixesApart()
        {
            // "(Original Mix)" is treated as the plain title, case is ignored, and two different
            // remix names keep tracks apart.
            Assert.True(TrackComparisonManager.CompareTracks(Track("Song (Original Mix)", "Artist A"), Track("song", "ARTIST A"), false));
            Assert.False(TrackComparisonManager.CompareTracks(Track("Song (X Remix)", "Artist A"), Track("Song (Y Remix)", "Artist A"), false));

            // A store crediting only the main artist is the same track loosely, not strictly.
            Assert.False(TrackComparisonManager.CompareTracks(Track("Song", "Artist A feat. Artist B"), Track("Song", "Artist A"), false));
            // The last argument turns on loose comparison, in which a featured artist missing on
            // one side is allowed.
            Assert.True(TrackComparisonManager.CompareTracks(Track("Song", "Artist A feat. Artist B"), Track("Song", "Artist A"), true));
        }

        [Fact]
        public void MatchesSearchStrictNeedsTheSameTitleWhileLooseNeedsItContained()
        {
            var search = new SearchCriteria("Artist A", "Song");
            var remix = Track("Song (X Remix)", "Artist A & Artist B");
            var longerTitle = Track("Songbird", "Artist A");

            // A strict match still accepts a remix of the searched title and an artist string that
            // contains the searched artist among others.
            Assert.True(TrackComparisonManager.MatchesSearch(search, remix));
            Assert.False(TrackComparisonManager.MatchesSearch(search, longerTitle));
            // Loose matching accepts a title that only contains the searched one. A wrong artist
            // or a different label still fails.
            Assert.True(TrackComparisonManager.MatchesSearch(search, longerTitle, true));
            Assert.False(TrackComparisonManager.MatchesSearch(new SearchCriteria("Artist C", "Song"), remix, true));
            Assert.False(TrackComparisonManager.MatchesSearch(new SearchCriteria(null, null, "Other Label"), remix));
        }
    }
}
