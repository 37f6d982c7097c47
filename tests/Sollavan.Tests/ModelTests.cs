/*
 * Tests the track model: TrackFilter matching and include/exclude decisions, DLL_Track price and
 * source bookkeeping, preloaded preview files, SearchCriteria loose matching, and DLL_Settings
 * validation. Validation reads the static locked settings of LockedAppSettingManager, so the last
 * test clears them in a finally block to keep other tests unaffected.
 */
using System.Collections.Generic;
using System.IO;
using APICommon.Common;
using Core;
using Xunit;

namespace Sollavan.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// genres is a params list placed last, so a call that gives genres must also pass remixer
        /// and label, even as empty strings.
        /// </summary>
        private static DLL_Track Track(string artist, string remixer = "", string label = "", params string[] genres)
        {
            return new DLL_Track("Title", artist, remixer, label, genres, new System.DateTime(2026, 1, 1), "http://x/p.mp3", "");
        }

        [Fact]
        public void FilterComparesExactlyOrByContainsIgnoringCase()
        {
            var exact = new TrackFilter(FilterKey.TrackArtist, "include", "Daft Punk", FilterType.OneWhereEquals);
            var contains = new TrackFilter(FilterKey.TrackArtist, "include", "daft", FilterType.OneWhichContains);

            // An exact filter trims the value and ignores case. It still rejects a longer artist
            // string, which only a contains filter accepts.
            Assert.True(exact.Matches(Track(" daft punk ")));
            Assert.False(exact.Matches(Track("Daft Punk & Friends")));
            Assert.True(contains.Matches(Track("DAFT Punk & Friends")));
            Assert.False(contains.Matches(Track("Justice")));
            Assert.True(new TrackFilter(FilterKey.TrackRemixer, "include", "Remixer", FilterType.OneWhereEquals).Matches(Track("A", "remixer")));
            // A genre filter matches when any one of the track's genres equals its value.
            Assert.True(new TrackFilter(FilterKey.TrackGenre, "exclude", "techno", FilterType.OneWhereEquals).Matches(Track("A", "", "", "House", "Techno")));
            // A track with an empty label never matches a label filter.
            Assert.False(new TrackFilter(FilterKey.TrackPublishingLabel, "include", "Label", FilterType.OneWhereEquals).Matches(Track("A", "", "")));
        }

        [Fact]
        public void IncludeFiltersExcludeWhatTheyMissAndExcludeFiltersWhatTheyMatch()
        {
            // The action text is read without regard to case, and GetActionString gives it back
            // capitalised.
            var follow = new TrackFilter(FilterKey.TrackPublishingLabel, "Include", "Warp", FilterType.OneWhereEquals);
            var ignore = new TrackFilter(FilterKey.TrackPublishingLabel, "exclude", "Warp", FilterType.OneWhereEquals);
            var onWarp = Track("A", "", "warp");
            var elsewhere = Track("A", "", "Ninja Tune");

            Assert.Equal("Include", follow.GetActionString());
            Assert.Equal("Exclude", ignore.GetActionString());
            Assert.False(follow.ShouldExclude(onWarp));
            // An include filter excludes the tracks it does not match. An exclude filter excludes
            // the ones it does match.
            Assert.True(follow.ShouldExclude(elsewhere));
            Assert.True(ignore.ShouldExclude(onWarp));
            Assert.False(ignore.ShouldExclude(elsewhere));
        }

        [Fact]
        public void TrackKeepsOnePricePerStoreAndFormatAndOneEntryPerSource()
        {
            var track = Track("A");
            track.AddPrice("Store", new PriceData(1.49, "£", "GBP", "mp3", "CAT1"));
            track.AddPrice("Store", new PriceData(2.49, "£", "GBP", "wav", "CAT1"));
            track.AddPrice(new DLL_TrackPrice("Store", "EUR", 1.29, "MP3", "CAT2"));
            track.AddPrice(new DLL_TrackPrice("Other", "USD", 0.99, "mp3", "X"));

            // Three prices remain: the store's mp3 and wav, and the other store's mp3. Format is
            // compared without case, so "MP3" replaced "mp3" for the same store.
            Assert.Equal(3, track.Prices.Count);
            var mp3 = track.Prices.Find(p => p.Source == "Store" && p.Format.ToLower() == "mp3");
            // The later price replaces all of the earlier entry's fields: amount, currency and
            // catalogue number.
            Assert.Equal(1.29, mp3.Price);
            Assert.Equal("EUR", mp3.Currency);
            Assert.Equal("CAT2", mp3.CatNumber);
            Assert.Contains("2.49", track.GetPricesString());

            track.AddSource("Store", "http://store/1");
            track.AddSource("store", "http://store/2");
            track.AddSource("Other", "http://other/1");
            // Source names are compared without case. Adding "store" replaced the "Store" URL
            // instead of adding a third entry.
            Assert.Equal(2, track.Sources.Count);
            Assert.Equal("http://store/2", track.GetSourceForSourceName("Store").URL);
            Assert.Null(track.GetSourceForSourceName("Missing"));
        }

        [Fact]
        public void PreloadedTrackPlaysItsLocalFileUntilCleanedUp()
        {
            var track = Track("A");
            // GetTempFileName creates a real empty file, so the test can check that cleanup
            // deletes it.
            var file = Path.GetTempFileName();
            track.PreloadedPreviewURL = file;

            Assert.True(track.IsPreloaded());
            Assert.Equal(file, track.GetPreviewURL());

            track.CleanupPreloadedPreviewFile();

            Assert.False(File.Exists(file));
            Assert.False(track.IsPreloaded());
            // After cleanup the track is no longer preloaded and plays its remote preview URL
            // again.
            Assert.Equal("http://x/p.mp3", track.GetPreviewURL());
        }

        [Fact]
        public void LooseSearchMatchesPartsInTheirFieldsAndIgnoresOriginalMix()
        {
            var track = new DLL_Track("Song", "Artist One", "", "Label", new string[0], System.DateTime.Today, "", "");

            // Each criterion only needs to appear inside its own field, ignoring case, and
            // "(Original Mix)" in the title is dropped.
            Assert.True(new SearchCriteria("artist", "Song (Original Mix)", "label").LooseMatches(track));
            Assert.False(new SearchCriteria("Someone", "Song").LooseMatches(track));
        }

        [Fact]
        public void ValidateSettingsAppliesLockedSettings()
        {
            try
            {
                // A locked setting overrides the stored value: DontStreamPlayback is false in a
                // new DLL_Settings but true after validation.
                LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting> { new LockedAppSetting("DontStreamPlayback", "bool", true) });
                var settings = new DLL_Settings { sSortKey = null };

                settings.ValidateSettings();

                Assert.True(settings.DontStreamPlayback);
                // Validation also replaces a null sort key with the default.
                Assert.Equal(DLL_Settings.DefaultSortKey, settings.sSortKey);
            }
            finally
            {
                LockedAppSettingManager.SetLockedSettings(new List<LockedAppSetting>());
            }
        }
    }
}
