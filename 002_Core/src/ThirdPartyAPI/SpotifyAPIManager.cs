/*
 * Talks to the Spotify Web API on behalf of one signed-in user: it authenticates, reads the user's
 * profile, searches for and resolves tracks, and creates and edits playlists. The constructor
 * loads the persisted SpotifyState and hands its authorisation part to the auth manager. Whenever
 * tokens or profile data change, SaveState copies the auth manager's current state back into that
 * object and persists it. Every request goes through one shared web client whose headers
 * AddHeaders replaces before each call, so concurrent calls on one instance would overwrite each
 * other's headers. Track items from replies become DLL_Track objects through
 * CreateTrackFromResponseData.
 */
using APICommon.Common;
using APICommon.ThirdPartyAPI.Spotify;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Utils = Core.Generic.Utils;

namespace Core.ThirdPartyAPI
{
	public class SpotifyAPIManager : BaseAPIManager, IAPIManager, IThirdPartyAPILoginManager
	{
		IAuthManager _authenticationManager;
		WebClientWrapper.IWebClient _webClient;
		IStateManager<SpotifyState> _stateManager;
		/// <summary>
		/// Loaded in the constructor and replaced by Disconnect; the profile properties below read
		/// straight from it.
		/// </summary>
		SpotifyState _state = null;
		/// <summary>
		/// Folder where the avatar image is cached; when it is null or empty, the avatar is never
		/// downloaded.
		/// </summary>
		private readonly string _tempFilePath;

		protected static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public string EndpointRoot
		{
			get { return "https://api.spotify.com/v1"; }
		}
		public string ApiName
		{
			get { return "Spotify"; }
		}
		public string DisplayName
		{
			get { return _state.DisplayName; }
		}
		public string Email
		{
			get { return _state.Email; }
		}
		public string Id
		{
			get { return _state.Id; }
		}
		public string Product
		{
			get { return _state.Product; }
		}

		public string AvatarPath
		{
			get
			{
				// When connected but the cached avatar path is empty or its file has gone, the
				// path is cleared and the profile is fetched again, which downloads the image
				// anew. The token is refreshed first because GetBasicUserData sends the current
				// access token.
				if (IsConnected && (string.IsNullOrEmpty(_state.Avatar) || !File.Exists(_state.Avatar)))
				{
					_state.Avatar = null;
					if (RefreshAuthentication())
						GetBasicUserData();
				}

				// Returns null rather than an empty string; if the refetch failed, Avatar was
				// cleared above and stays null.
				if (string.IsNullOrEmpty(_state.Avatar))
					return null;
				return _state.Avatar;
			}
		}

		public bool IsConnected
		{
			// Connected means both tokens are present and the profile has a display name, id and
			// email, which GetBasicUserData sets together; tokens alone, as after a failed profile
			// fetch, do not count.
			get { return _authenticationManager.HasAccessToken && _authenticationManager.HasRefreshToken && !string.IsNullOrEmpty(DisplayName) && !string.IsNullOrEmpty(Id) && !string.IsNullOrEmpty(Email); }
		}

		public string AuthorisationURL
		{
			get { return _authenticationManager.AuthorisationURL; }
		}
		public string AuthorisationRedirectURL
		{
			get { return _authenticationManager.RedirectURL; }
		}

		public SpotifyAPIManager(IAuthManager authManager, IStateManager<SpotifyState> stateManager, WebClientWrapper.IWebClient webClient, string tempFilePath)
		{
			_authenticationManager = authManager;
			_stateManager = stateManager;
			_webClient = webClient;
			_tempFilePath = tempFilePath;

			// The state must be loaded first because the auth manager is initialised from its
			// AuthorisationState; with SpotifyStateManager, a missing record yields a fresh state
			// rather than null.
			_state = _stateManager.LoadState();
			_authenticationManager.InitialiseState(_state.AuthorisationState);
		}

		public void Disconnect()
		{
			// Replacing the state and clearing the auth manager before SaveState writes an empty
			// record over the stored one, so the next start-up also begins signed out.
			_state = new SpotifyState();
			_authenticationManager.Clear();
			SaveState();
		}

		bool RefreshAuthentication()
		{
			// A still-valid token changes nothing, so it needs no save; only a successful refresh
			// changes the tokens, so only then is the state persisted.
			if (_authenticationManager.HasValidAccessToken)
				return true;
			else if (_authenticationManager.HasRefreshToken && _authenticationManager.RefreshAccessToken())
			{
				SaveState();
				return true;
			}

			return false;
		}

		public AuthenticationResult SetupAuthentication(string authorisationRequestResult)
		{
			// Three paths are tried in order: keep a valid token, refresh with a stored refresh
			// token, or read new tokens from the authorisation reply. ErrorCode stays empty on
			// every path.
			AuthenticationResult result = new AuthenticationResult { Successful = false, ErrorCode = string.Empty };

			if (_authenticationManager.HasValidAccessToken)
				result.Successful = true;
			else if (_authenticationManager.HasRefreshToken)
				result.Successful = _authenticationManager.RefreshAccessToken();
			else
			{
				try
				{
					// The reply is read as JSON with AccessToken, RefreshToken and Expires fields;
					// any exception while parsing or reading them is swallowed and leaves
					// Successful false.
					JObject jsonReply = JObject.Parse(authorisationRequestResult);
					if (jsonReply.HasValues)
					{
						string accessToken = (string)jsonReply["AccessToken"];
						string refreshToken = (string)jsonReply["RefreshToken"];
						int expires = (int)jsonReply["Expires"];

						if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken))
						{
							_authenticationManager.RegisterAccessTokens(accessToken, refreshToken, expires);
							result.Successful = true;
						}
					}
				}
				catch (Exception)
				{ }
			}

			// Tokens alone are not enough; the profile must also load, so a reply with tokens but
			// an unreadable profile response still reports failure and skips the save below.
			if (result.Successful)
				result.Successful = GetBasicUserData();

			if (result.Successful)
				SaveState();

			return result;
		}
		void SaveState()
		{
			// Copies the auth manager's current tokens into the state first, so that refreshed
			// tokens are what gets persisted.
			_state.AuthorisationState = _authenticationManager.AuthState;
			_stateManager.SaveState(_state);
		}
		void AddHeaders(List<KeyValuePair<string, string>> headers)
		{
			// Clearing first stops a header from an earlier call, such as Content-Type:
			// application/json, from being sent with this request.
			_webClient.Headers.Clear();
			foreach (KeyValuePair<string, string> header in headers)
				_webClient.Headers.Add(header.Key, header.Value);
		}

		public bool GetBasicUserData()
		{
			string endpointExtension = "/me";
			string url = EndpointRoot + endpointExtension;

			// Uses whatever access token is currently held; this method does not refresh it, so
			// callers such as AvatarPath refresh it first.
			AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });
			string response = _webClient.DownloadString(url);

			if (!string.IsNullOrEmpty(response))
			{
				JObject o = JSONHelper.ParseJson(response);
				if (o != null && o.HasValues)
				{
					string display_name = (string)o["display_name"];
					string email = (string)o["email"];
					string id = (string)o["id"];
					string product = (string)o["product"];
					string avatarUrl = null;
					try
					{
						// The avatar is the first entry in the images array; a profile without
						// images leaves avatarUrl null, and a parsing problem is logged without
						// failing the profile load.
						avatarUrl = (string)o.SelectToken("images[0].url");
					}
					catch (Exception x)
					{
						LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(x, "Failed parsing avatar URL from JSON"));
					}

					// Display name, email and id are all required because IsConnected checks them;
					// product may be null and is stored as returned.
					if (!string.IsNullOrEmpty(display_name) && !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(id))
					{
						_state.DisplayName = display_name;
						_state.Email = email;
						_state.Id = id;
						_state.Product = product;

						// Caching needs both a temp folder and an avatar URL; otherwise any
						// earlier Avatar value is kept.
						if (!string.IsNullOrEmpty(_tempFilePath) && !string.IsNullOrEmpty(avatarUrl))
							_state.Avatar = CacheAvatar(_webClient, avatarUrl, Path.Combine(_tempFilePath, "spotifyAvatar.jpg"));

						SaveState();

						return true;
					}
				}
			}

			return false;
		}

		int GetErrorStatus(JObject json)
		{
			// Returns the numeric status from an error body such as {"error":{"status":429}}, or 0
			// when the JSON holds no error status.
			if (json["error"] != null && json["error"]["status"] != null)
			{
				return (int)json["error"]["status"];
			}
			return 0;
		}

		public string GetTrackId(string artist, string title)
		{
			LogWriter.Debug("Getting Track ID for Artist[" + artist + "] Title[" + title + "]");
			// Without authentication, no request is made and null is returned.
			if (_authenticationManager.Authenticated)
			{
				// Artist and title are both normalised for the search, and the same criteria later
				// judge every result, so each returned track is compared against these normalised
				// values.
				string normalisedTitle = APICommon.TrackComparison.TrackComparisonManager.TransformTitleToNormalisedSearchTitle(title);
				SearchCriteria searchCriteria = new SearchCriteria(APICommon.TrackComparison.TrackComparisonManager.TransformArtistToSpotifySearchFormat(artist), normalisedTitle);
				string endpointExtension = "/search?q=" + Utils.URLEncode(searchCriteria.Artist + " " + searchCriteria.Title) + "&type=track";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });

				JObject o;
				string response;
				// Repeats the same request while the reply carries a 429 status and a numeric
				// Retry-After header; any other reply leaves the loop.
				while (true)
				{
					LogWriter.Debug("Making request to Endpoint[" + url + "]");

					response = _webClient.DownloadStringAsUTF8(url);

					if (string.IsNullOrEmpty(response))
						return null;

					o = JSONHelper.ParseJson(response);
					if (o == null || !o.HasValues)
					{
						LogWriter.Debug("Track Artist[" + artist + "] Title[" + title + "] NOT Found in Response[" + response + "]");
						return null;
					}

					int errorStatus = GetErrorStatus(o);
					int retryAfter;
					if (errorStatus == 429 && _webClient.ErrorResponseHeaders != null && _webClient.ErrorResponseHeaders["Retry-After"] != null && int.TryParse(_webClient.ErrorResponseHeaders["Retry-After"], out retryAfter))
					{
						LogWriter.Warn(string.Format("Rate limit exceeded, retry after [{0}] seconds, waiting..", retryAfter));
						// Waits one second longer than asked: a Retry-After of 2 sleeps 3000 ms
						// before the retry. There is no retry limit, so repeated 429 replies keep
						// the loop going.
						Thread.Sleep((retryAfter + 1) * 1000);
					}
					else
						break;
				}

				// An error body that reaches this point has no tracks, so null is returned.
				if (o["tracks"] == null)
					return null;
				int total = (int)o["tracks"]["total"];
				var items = o["tracks"]["items"];

				// Items are checked in reply order, and the first one that
				// CreateTrackFromResponseData can build and MatchesSearch accepts supplies the id.
				if (total > 0 && items != null)
				{
					// loop the children looking for what we're after
					foreach (var item in items)
					{
						string id = (string)item["id"];

						DLL_Track track = CreateTrackFromResponseData(item);

						if (track != null)
						{
							LogWriter.Debug("Analysing Track Artist[" + track.Artist + "] Title[" + track.Title + "]");
							if (APICommon.TrackComparison.TrackComparisonManager.MatchesSearch(searchCriteria, track))
							{
								LogWriter.Debug("Track Artist[" + track.Artist + "] Title[" + track.Title + "] Found with ID[" + id + "]");
								return id;
							}
						}
					}
				}

				LogWriter.Debug(string.Format("Track Artist[{0}] Title[{1}] NOT Found (in {2} tracks)", artist, title, total));
				LogWriter.Debug("Track Artist[" + artist + "] Title[" + title + "] NOT Found in Response[" + response + "]");
			}

			return null;
		}

		public List<DLL_Track> SearchTracks(string artist, string title)
		{
			// Unlike GetTrackId, this neither checks authentication nor normalises its input, and
			// it returns every track it can build rather than one match; an empty or unusable
			// reply gives an empty list.
			string endpointExtension = "/search";
			string query = "q=" + Utils.URLEncode(artist + " " + title) + "&type=track";
			string url = EndpointRoot + endpointExtension + "?" + query;

			SearchCriteria searchCriteria = new SearchCriteria(artist, title);

			List<DLL_Track> result = new List<DLL_Track>();

			AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });

			string response = _webClient.DownloadString(url);

			if (!string.IsNullOrEmpty(response))
			{
				JObject o = JSONHelper.ParseJson(response);
				if (o != null && o.HasValues && o["tracks"] != null)
				{
					int total = (int)o["tracks"]["total"];
					var items = o["tracks"]["items"];

					if (total > 0 && items != null)
					{
						// loop the children looking for what we're after
						foreach (var item in items)
						{
							string id = (string)item["id"];

							DLL_Track track = CreateTrackFromResponseData(item);
							if (track != null)
								result.Add(track);
						}
					}
				}
			}

			return result;
		}

		public List<DLL_Track> GetTracksFromIds(List<string> ids)
		{
			string endpointExtension = "/tracks";
			// All ids go into a single request; every track that can be built from the reply is
			// returned, and an empty reply gives an empty list.
			string query = "ids=" + StringHelper.StringListToString(ids, ",");
			string url = EndpointRoot + endpointExtension + "?" + query;

			AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });

			string response = _webClient.DownloadString(url);

			List<DLL_Track> result = new List<DLL_Track>();
			if (!string.IsNullOrEmpty(response))
			{
				JObject o = JSONHelper.ParseJson(response);
				if (o != null && o.HasValues && o["tracks"] != null)
				{
					int total = (int)o["tracks"]["total"];
					var items = o["tracks"]["items"];

					if (total > 0 && items != null)
					{
						// loop the children looking for what we're after
						foreach (var item in items)
						{
							string id = (string)item["id"];

							DLL_Track track = CreateTrackFromResponseData(item);
							if (track != null)
								result.Add(track);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Builds a track from one reply item: artist names are combined with StringListToString,
		/// the genre is fixed, and the album release date decides whether a track is returned at
		/// all.
		/// </summary>
		DLL_Track CreateTrackFromResponseData(JToken item)
		{
			string id = (string)item["id"];

			List<string> artists = new List<string>();
			foreach (var artist in item["artists"])
				artists.Add((string)artist["name"]);
			string artistList = StringHelper.StringListToString(artists, ",");
			string title = (string)item["name"];

			string source = "Spotify";
			string genre = "Unspecified";
			string albumReleaseDate = (string)item["album"]["release_date"];
			string albumReleaseDatePrecision = (string)item["album"]["release_date_precision"];

			bool datePassed = false;
			DateTime releaseDate;

			// A year-precision date such as "1999" must match the exact yyyy format; other values,
			// such as "1999-05-01", go through TryParse with the current culture. If parsing
			// fails, null is returned and callers skip the item.
			if (albumReleaseDatePrecision.Equals("year"))
				datePassed = DateTime.TryParseExact(albumReleaseDate, "yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out releaseDate);
			else
				datePassed = DateTime.TryParse(albumReleaseDate, out releaseDate);

			if (datePassed)
			{
				// The preview URL gets ".mp3" appended; when preview_url is null, the result is
				// just ".mp3".
				string downloadURL = (string)item["preview_url"] + ".mp3";
				string imagePath = string.Empty;
				// The first album image is used as artwork, or an empty string when the album has
				// no images.
				if (item["album"]["images"] != null && item["album"]["images"].HasValues)
					imagePath = (string)item["album"]["images"][0]["url"] ?? "";
				string trackLink = (string)item["external_urls"]["spotify"];
				DLL_Track track = new DLL_Track(title, artistList, null, source, new string[] { genre }, releaseDate, downloadURL, imagePath);
				track.AddSource("Spotify", trackLink);
				// The price entry records a zero cost in USD with the "ogg-320" format and carries
				// the Spotify id as its last argument.
				track.AddPrice(new DLL_TrackPrice("Spotify", "USD", 0, "ogg-320", id));
				return track;
			}

			return null;
		}

		public string CreateDistinctPlaylist(PlaylistModel settings)
		{
			// A playlist that already has this name is reused. Otherwise a new one is created and
			// then looked up by name to get its id, because CreatePlaylist reports only success.
			// The result is null when not authenticated or when creation fails.
			if (_authenticationManager.Authenticated)
			{
				string playlistId = GetPlaylistId(settings.Name);
				if (!string.IsNullOrEmpty(playlistId))
					return playlistId;
				else if (CreatePlaylist(settings))
					return GetPlaylistId(settings.Name);
			}
			return null;
		}

		public string GetPlaylistId(string name)
		{
			if (_authenticationManager.Authenticated)
			{
				string endpointExtension = "/users/" + _state.Id + "/playlists";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });

				string response = _webClient.DownloadString(url);

				if (!string.IsNullOrEmpty(response))
				{
					JObject o = JObject.Parse(response);
					if (o != null && o.HasValues)
					{
						// The recursive JSONPath filter picks every items entry anywhere in the
						// reply whose name equals the given name exactly; the first one with a
						// non-empty id is returned. The name is inserted into the filter text as
						// given.
						var filteredItems = o.SelectTokens("$..items[?(@.name == '" + name + "')]");
						if (filteredItems != null)
						{
							foreach (JToken item in filteredItems)
							{
								string id = (string)item.SelectToken("id");
								if (!string.IsNullOrEmpty(id))
									return id;
							}
						}
					}
				}
			}

			return null;
		}

		public bool CreatePlaylist(PlaylistModel settings)
		{
			if (_authenticationManager.Authenticated)
			{
				string endpointExtension = "/users/" + _state.Id + "/playlists";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken), new KeyValuePair<string, string>("Content-Type", "application/json") });
				// The playlist settings are serialised as the JSON body, and success is judged
				// only by the reply containing an id.
				string json = JsonConvert.SerializeObject(settings);

				string response = _webClient.UploadString(url, json);
				JObject o = JObject.Parse(response);

				return !string.IsNullOrEmpty((string)o.SelectToken("id"));
			}
			return false;
		}

		public bool AddTracksToPlaylist(string playlistId, IEnumerable<string> trackIds)
		{
			if (_authenticationManager.Authenticated)
			{
				string endpointExtension = "/playlists/" + playlistId + "/tracks";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken), new KeyValuePair<string, string>("Content-Type", "application/json") });

				List<string> uris = new List<string>();
				foreach (string trackId in trackIds)
				{
					// Bare ids get the "spotify:track:" prefix, so "abc" becomes
					// "spotify:track:abc"; values that already have the prefix pass through
					// unchanged.
					if (!trackId.StartsWith("spotify:track:"))
						uris.Add("spotify:track:" + trackId);
					else
						uris.Add(trackId);
				}
				// The body is a plain JSON array of URIs, and success means the reply carries a
				// snapshot_id.
				string json = JsonConvert.SerializeObject(uris);
				string response = _webClient.UploadString(url, json);

				if (!string.IsNullOrEmpty(response))
				{
					JObject o = JObject.Parse(response);
					if (o != null && o.HasValues)
					{
						return !string.IsNullOrEmpty((string)o["snapshot_id"]);
					}
				}
			}
			return false;
		}

		public bool AddTracksToSpotifyPlaylist(string playlistId, IEnumerable<string> trackIds, bool replace)
		{
			if (_authenticationManager.Authenticated)
			{
				string endpointExtension = "/playlists/" + playlistId + "/tracks";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken), new KeyValuePair<string, string>("Content-Type", "application/json") });

				// Tracks are queued as prefixed URIs and sent in chunks of at most 100.
				Queue<string> tracksToProcess = new Queue<string>();

				foreach (string trackId in trackIds)
				{
					if (!trackId.StartsWith("spotify:track:"))
						tracksToProcess.Enqueue("spotify:track:" + trackId);
					else
						tracksToProcess.Enqueue(trackId);
				}

				string result = string.Empty;
				int partNo = 0;
				// With replace set, the loop runs at least once even for an empty list, so
				// ClearPlaylist sends one empty PUT. Without replace and with no tracks, the loop
				// never runs and false is returned.
				while (tracksToProcess.Count > 0 || (replace && partNo == 0))
				{
					partNo++;
					List<string> uris = new List<string>();

					for (int i = 0; i < 100 && tracksToProcess.Count > 0; i++)
					{
						uris.Add(tracksToProcess.Dequeue());
					}

					var payload = "{\"uris\" : " + JsonConvert.SerializeObject(uris) + "}";
					// Only the first chunk of a replace uses PUT, which replaces the playlist's
					// contents; later chunks are added with UploadString. For example, 250 tracks
					// with replace send a PUT of 100, then uploads of 100 and 50.
					string response = partNo == 1 && replace ? _webClient.PutString(url, payload) : _webClient.UploadString(url, payload);

					if (!string.IsNullOrEmpty(response))
					{
						JObject o = JObject.Parse(response);
						if (o != null && o.HasValues)
						{
							// A chunk without a snapshot_id failed, and no later chunk is sent.
							result = (string)o["snapshot_id"];
						}
					}
					if (string.IsNullOrEmpty(result))
						return false;
				}
				// At this point result holds the snapshot_id from the last chunk.
				return !string.IsNullOrEmpty(result);
			}
			return false;

		}

		public bool RemoveTracksFromPlaylist(string playlistId, IEnumerable<string> trackIds)
		{
			if (_authenticationManager.Authenticated)
			{
				string endpointExtension = "/playlists/" + playlistId + "/tracks";
				string url = EndpointRoot + endpointExtension;

				// get Authentication header
				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken), new KeyValuePair<string, string>("Content-Type", "application/json") });

				// Builds the body {"tracks":[{"uri":...},...]} by hand, using ids exactly as
				// passed, without the prefix that the add methods apply.
				string uris = string.Empty;
				foreach (string trackId in trackIds)
				{
					if (uris != string.Empty)
						uris += ",";
					uris += "{ \"uri\": \"" + trackId + "\" }";
				}
				string json = "{ \"tracks\": [" + uris + "] }";
				// DeleteString sends the body with the delete request; success again means a
				// non-empty snapshot_id.
				string response = _webClient.DeleteString(url, json);

				if (!string.IsNullOrEmpty(response))
				{
					JObject o = JObject.Parse(response);
					if (o != null && o.HasValues)
					{
						return !string.IsNullOrEmpty((string)o["snapshot_id"]);
					}
				}
			}
			return false;
		}

		public bool ClearPlaylist(string playlistId)
		{
			// Clearing is a replace with no tracks, that is, a single PUT with an empty uris
			// array.
			return AddTracksToSpotifyPlaylist(playlistId, new List<string>(), true);
		}

		public List<string> GetPlaylistTracks(string playlistId)
		{
			if (_authenticationManager.Authenticated)
			{
				List<string> result = new List<string>();

				string endpointExtension = "/playlists/" + playlistId + "/tracks";
				string url = EndpointRoot + endpointExtension;

				AddHeaders(new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("Authorization", "Bearer " + _authenticationManager.AccessToken) });

				string response = _webClient.DownloadString(url);

				if (!string.IsNullOrEmpty(response))
				{
					JObject o = JObject.Parse(response);
					if (o != null && o.HasValues)
					{
						// Collects track.id from every items entry in this one reply and skips
						// entries without an id. The result is an empty list when none are found,
						// and null when not authenticated or when the reply is empty.
						var filteredItems = o.SelectTokens("$..items[*]");
						foreach (JToken item in filteredItems)
						{
							string id = (string)item.SelectToken("track.id");
							if (!string.IsNullOrEmpty(id))
								result.Add(id);
						}
						return result;
					}
				}
			}

			return null;
		}
	}
}
