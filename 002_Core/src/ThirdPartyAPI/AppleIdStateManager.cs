/*
 * Persists a signed-in account's profile and authorisation state through the injected data storage
 * service, under a fixed key and phrase. LoadState never returns null: when nothing is stored, it
 * hands back a new state whose AuthorisationState is already created. SaveState refuses a null
 * state by returning false, and otherwise returns the storage service's own result.
 */
using Core.DataAccess;
using System;

namespace Core.ThirdPartyAPI
{
	[Serializable]
	public class AppleIdState
	{
		public AuthorisationState AuthorisationState { get; set; } = new AuthorisationState();
		public string DisplayName { get; set; }
		public string Email { get; set; }
		public string Id { get; set; }
		public string Product { get; set; }
		public string Avatar { get; set; }
	}

	public class AppleIdStateManager : IStateManager<AppleIdState>
	{
		private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		IDataStorageService _dataStorageService;
		string _storageKey = "AppleIdState";
		string _encryptionPhrase = "ENCRYPTION_PHRASE_PLACEHOLDER";

		public AppleIdStateManager(IDataStorageService dataStorageService)
		{
			_dataStorageService = dataStorageService;
		}

		public AppleIdState LoadState()
		{
			AppleIdState state = _dataStorageService.RetrieveObject<AppleIdState>(_storageKey, _encryptionPhrase);
			if (state != null)
				return state;
			else
				return new AppleIdState();
		}
		public bool SaveState(AppleIdState state)
		{
			if (state == null)
				return false;

			return _dataStorageService.StoreObject(state, _storageKey, _encryptionPhrase);
		}
	}
}
