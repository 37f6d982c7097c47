/*
 * Defines the contract for a connection to a third-party music service. It covers authenticating
 * from an authorisation result, loading basic user data, searching and resolving tracks, and
 * creating and editing playlists by id.
 */
using System.Collections.Generic;
using APICommon.Common;
using APICommon.ThirdPartyAPI.Spotify;

namespace Core.ThirdPartyAPI
{
    internal interface IAPIManager
    {
        string EndpointRoot { get; }

        string DisplayName { get; }

        string Email { get; }

        string Id { get; }

        bool IsConnected { get; }

        AuthenticationResult SetupAuthentication(string authorisationRequestResult);

        void Disconnect();

        bool GetBasicUserData();

        List<DLL_Track> SearchTracks(string artist, string title);

        string GetTrackId(string artist, string title);

        List<DLL_Track> GetTracksFromIds(List<string> ids);

        /// <summary>
        /// Turns a playlist name into the id used by the add, remove and track-listing calls.
        /// </summary>
        string GetPlaylistId(string name);

        bool CreatePlaylist(PlaylistModel settings);

        bool AddTracksToPlaylist(string id, IEnumerable<string> trackIds);

        bool RemoveTracksFromPlaylist(string id, IEnumerable<string> trackIds);

        List<string> GetPlaylistTracks(string id);
    }
}
