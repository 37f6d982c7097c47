using System.Collections.Generic;
using System.Linq;
using APICommon.Common;
using Core.ActionTracking;

namespace Core.ShoppingCartLogic
{
    /// <summary>
    /// Core side of buying the shortlist at the stores: which stores can take which tracks,
    /// the add-to-cart and cart page URLs of each store, and the shared cart page on the web.
    /// Bound once to the running application by SetAppLogic.
    /// </summary>
    public static class ShoppingCartHelper
    {
        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static ApplicationLogic _appLogic;

        public static void SetAppLogic(ApplicationLogic appLogic)
        {
            _appLogic = appLogic;
        }

        private static bool Lossless
        {
            get { return _appLogic.GetApplicationSettings().bPreferredFormatIsLossless; }
        }

        /// <summary>
        /// A copy of the tracks on the shortlist now, the ones the cart is filled from.
        /// </summary>
        public static List<DLL_Track> GetShortlistTracks()
        {
            return new List<DLL_Track>(_appLogic.GetShortlistArray());
        }

        /// <summary>
        /// Names of the stores that sell at least one of the tracks and can take purchases,
        /// with the tracks each one sells.
        /// </summary>
        public static Dictionary<string, List<DLL_Track>> GetTracksByStore(List<DLL_Track> tracks)
        {
            var result = new Dictionary<string, List<DLL_Track>>();
            foreach (var datasource in _appLogic.GetDatasourceManager().GetAllRegisteredDatasources().Where(d => d.CanPurchase()))
            {
                var storeTracks = tracks.Where(t => t.Prices != null && t.Prices.Any(p => p.Source.Equals(datasource.Name))).ToList();
                if (storeTracks.Count > 0)
                {
                    result.Add(datasource.Name, storeTracks);
                }
            }
            return result;
        }

        /// <summary>
        /// Where a store's flow starts: NotCapable when it can't take purchases here, Login when
        /// it has a login page to pass first, otherwise straight to adding tracks.
        /// </summary>
        public static BuyStage GetStartingBuyStage(string storeName)
        {
            var datasource = _appLogic.GetDatasourceManager().GetRegisteredDatasourceByName(storeName);
            if (datasource == null || !datasource.CanPurchase())
            {
                return BuyStage.NotCapable;
            }
            return string.IsNullOrEmpty(datasource.GetCartLoginURL()) ? BuyStage.AddingTracks : BuyStage.Login;
        }

        public static string GetCartLoginUrl(string storeName)
        {
            var datasource = _appLogic.GetDatasourceManager().GetRegisteredDatasourceByName(storeName);
            return datasource == null ? null : datasource.GetCartLoginURL();
        }

        public static string GetViewCartUrl(string storeName)
        {
            var datasource = _appLogic.GetDatasourceManager().GetRegisteredDatasourceByName(storeName);
            return datasource == null ? null : datasource.GetViewCartURL();
        }

        /// <summary>
        /// The URLs that put the tracks into the store's cart in the preferred format: one URL for
        /// all of them where the store takes a batch, otherwise one per track it sells.
        /// </summary>
        public static List<string> GetAddToCartUrls(string storeName, List<DLL_Track> tracks)
        {
            var urls = new List<string>();
            var datasource = _appLogic.GetDatasourceManager().GetRegisteredDatasourceByName(storeName);
            if (datasource == null)
            {
                return urls;
            }

            // Only a multi-item cart takes all the tracks in one URL; other stores return the template.
            var batchUrl = datasource.CartIsMultiItemCapable ? datasource.GetAddTracksToCartURL(tracks, Lossless) : null;
            if (!string.IsNullOrEmpty(batchUrl))
            {
                urls.Add(batchUrl);
            }
            else
            {
                foreach (var track in tracks)
                {
                    var url = datasource.GetAddTrackToCartURL(track, Lossless);
                    if (!string.IsNullOrEmpty(url))
                    {
                        urls.Add(url);
                    }
                }
            }
            LogWriter.Debug($"Store[{storeName}] AddToCart URLs[{urls.Count}] for Tracks[{tracks.Count}]");
            return urls;
        }

        /// <summary>
        /// Records that the tracks went into the store's cart.
        /// </summary>
        public static bool RecordTracksAddedToStoreCart(string storeName, List<DLL_Track> tracks)
        {
            return ActionManager.SaveAddToStoreCartActions(storeName, tracks);
        }

        /// <summary>
        /// Opens the web cart page for a cart the server holds for this application.
        /// </summary>
        public static void OpenStoreCart(string cartId, string storeKey)
        {
            NetworkHelper.OpenStoreCartUrlInBrowser(_appLogic.GetApplicationSettings().ApplicationInstanceId, cartId, storeKey, Lossless);
        }
    }
}
