/*
 * Persists the Spotify profile and authorisation state that SpotifyAPIManager loads in its
 * constructor and writes back after token or profile changes. Storage goes through the injected
 * data storage service under the fixed key "SpotifyState". LoadState substitutes a new, empty
 * state when nothing is stored, so callers can read its AuthorisationState without a null check.
 * SaveState returns false for a null state.
 */
using Core.DataAccess;
using System;

namespace Core.ThirdPartyAPI
{
	[Serializable]
	public class SpotifyState
	{
		public AuthorisationState AuthorisationState { get; set; } = new AuthorisationState();
		public string DisplayName { get; set; }
		public string Email { get; set; }
		public string Id { get; set; }
		public string Product { get; set; }
		public string Avatar { get; set; }
	}

	public class SpotifyStateManager : IStateManager<SpotifyState>
	{
		private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		IDataStorageService _dataStorageService;
		string _storageKey = "SpotifyState";
		string _encryptionPhrase = "ENCRYPTION_PHRASE_PLACEHOLDER";

		public SpotifyStateManager(IDataStorageService dataStorageService)
		{
			_dataStorageService = dataStorageService;
		}

		public SpotifyState LoadState()
		{
			SpotifyState state = _dataStorageService.RetrieveObject<SpotifyState>(_storageKey, _encryptionPhrase);
			if (state != null)
				return state;
			else
				return new SpotifyState();
		}
		public bool SaveState(SpotifyState state)
		{
			if (state == null)
				return false;

			return _dataStorageService.StoreObject(state, _storageKey, _encryptionPhrase);
		}
	}
}
