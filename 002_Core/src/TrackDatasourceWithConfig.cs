/*
 * Abstract datasource base whose configuration constructor copies the many settings from a
 * TrackDatasourceConfig onto the datasource's own properties. The settings cover genres and URLs,
 * pricing, cart and affiliate behaviour, and capability flags. It keeps the configuration object
 * itself so subclasses can read scrape paths from it. If a user agent is configured, it is also
 * passed to ContentFetcher.
 */
using System;
using System.Collections.Generic;
using System.Json;

using APICommon.Common;
using APICommon.TrackDatasourceConfig;

using HtmlAgilityPack;

namespace Core
{
    public abstract class TrackDatasourceWithConfig : TrackDatasource
    {
        #region Constructors

        /// <summary>
        /// Leaves every property at its default and the configuration unset.
        /// </summary>
        internal TrackDatasourceWithConfig()
        {
        }
        #endregion//constructors

        #region Internal constructors

        /// <summary>
        /// Most settings are assigned straight across, so a null in the configuration becomes a
        /// null on the datasource.
        /// </summary>
        internal TrackDatasourceWithConfig(TrackDatasourceConfig configuration)
        {
            // The full configuration is kept for subclasses, which read album and scrape paths
            // from it at fetch time.
            Configuration = configuration;
            // Genres references the configuration's own collection rather than a new one.
            Genres = configuration.AvailableGenres;
            // AddRange appends to the existing URL list instead of replacing it.
            BaseDatasourceURLs.AddRange(configuration.BaseDatasourceURLs);
            BaseSearchURL = configuration.BaseSearchURL;
            IgnoreGenreWhenSearching = configuration.IgnoreGenreWhenSearching;
            BaseDatasourceDomain = configuration.BaseDatasourceDomain;
            // Name, label and description go through a setter method rather than being assigned
            // directly.
            SetNameLabelAndDescription(configuration.Name, configuration.Label, configuration.Description);
            RelaxPreviewMediaRestrictions = configuration.RelaxPreviewMediaRestrictions;
            DateFormat = configuration.DateFormat;
            TaxRate = configuration.TaxRate;
            LosslessWeighting = configuration.LosslessWeighting;
            LosslessChargeType = configuration.LosslessChargeType;
            CurrencyNeedsSettingOnSession = configuration.CurrencyNeedsSettingOnSession;
            CurrencyDefinitionType = configuration.CurrencyDefinitionType;

            CartRequiresLogin = configuration.CartRequiresLogin;
            CartLoggedInString = configuration.CartLoggedInString;
            CartIsMultiItemCapable = configuration.CartIsMultiItemCapable;
            CartLoginURL = configuration.CartLoginURL;
            ViewCartURL = configuration.ViewCartURL;
            AddToCartURL = configuration.AddToCartURL;

            AddToCartIsPost = configuration.AddToCartIsPost;
            CartPostContentType = configuration.CartPostContentType;

            AddToCartCustomHeaders = configuration.AddToCartCustomHeaders;
            AddToCartInBrowser = configuration.AddToCartInBrowser;
            AddToCartClientAccepts = configuration.AddToCartClientAccepts;
            AddToCartReferer = configuration.AddToCartReferer;
            SupressStampingViewCartURL = configuration.SupressStampingViewCartURL;
            AddToCartSuppressAffiliateTag = configuration.AddToCartSuppressAffiliateTag;
            AffiliateId = configuration.AffiliateId;
            AffiliateTag = configuration.AffiliateTag;

            UseAffiliateTag = configuration.UseAffiliateTag;
            FixedCurrencyCode = configuration.FixedCurrencyCode;
            UseDifferentURLsPerGenre = configuration.UseDifferentURLsPerGenre;
            CanSearch = configuration.CanSearch;
            CanRecheckPrices = configuration.CanRecheckPrices;
            CanGetLatest = configuration.CanGetLatest;
            FindFriendly = configuration.FindFriendly;
            MaxSearchPagesToFetch = configuration.MaxSearchPagesToFetch;
            UserAgent = configuration.UserAgent;
            FollowRequiredForExtraData = configuration.FollowRequiredForExtraData;

            // A null or empty user agent leaves ContentFetcher's current user agent unchanged.
            if (!String.IsNullOrEmpty(configuration.UserAgent))
            {
                ContentFetcher.SetUserAgent(configuration.UserAgent);
            }
        }

        #endregion Internal constructors
    }
}
