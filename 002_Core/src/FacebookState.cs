/*
 * Serializable holder of the Facebook session values: access token and expiry, profile id, name,
 * email, cached avatar path, and a marker of when and by which profile the application was last
 * shared. Each value can be reached through a property and through Get or Set methods that touch
 * the same field. Status is derived from the fields: a non-null profile id means connected, and
 * logged in also needs a non-empty token whose expiry has not passed.
 */
using System;

namespace Core
{
    [Serializable]
    public class FacebookState
    {
        private string _accessToken;
        private DateTime _accessTokenExpireTime;
        private string _profileId;
        private string _profileName;
        private string _profileEmail;
        private string _profileAvatar;
        /// <summary>
        /// MinValue means never shared; ApplicationSharedRecently and ResetApplicationSharedState
        /// both rely on it.
        /// </summary>
        private DateTime _applicationSharedDateTime = DateTime.MinValue;
        private string _applicationSharedByProfileId;

        public string AccessToken
        {
            get { return _accessToken; }
            set { _accessToken = value; }
        }

        public DateTime AccessTokenExpireTime
        {
            get { return _accessTokenExpireTime; }
            set { _accessTokenExpireTime = value; }
        }

        public string ProfileId
        {
            get { return _profileId; }
            set { _profileId = value; }
        }

        public string ProfileName
        {
            get { return _profileName; }
            set { _profileName = value; }
        }

        public string ProfileEmail
        {
            get { return _profileEmail; }
            set { _profileEmail = value; }
        }

        public string ProfileAvatarPath
        {
            get { return _profileAvatar; }
            set { _profileAvatar = value; }
        }

        public DateTime ApplicationSharedDateTime
        {
            get { return _applicationSharedDateTime; }
            set { _applicationSharedDateTime = value; }
        }

        public string ApplicationSharedByProfileId
        {
            get { return _applicationSharedByProfileId; }
            set { _applicationSharedByProfileId = value; }
        }

        /// <summary>
        /// Leaves the token expiry at DateTime.MinValue, so a new state is never logged in until a
        /// token and expiry are set.
        /// </summary>
        public FacebookState()
        {

        }

        /// <summary>
        /// Leaves email, avatar and the shared marker at their defaults.
        /// </summary>
        public FacebookState(string accessToken, DateTime accessTokenExpireTime, string profileId, string profileName)
        {
            _accessToken = accessToken;
            _accessTokenExpireTime = accessTokenExpireTime;
            _profileId = profileId;
            _profileName = profileName;
        }

        public string GetAccessToken()
        {
            return _accessToken;
        }

        public void SetApplicationShared()
        {
            _applicationSharedDateTime = DateTime.Now;
            // Records the current profile, so a later login under another profile does not count
            // as shared recently.
            _applicationSharedByProfileId = _profileId;
        }

        public void ResetApplicationSharedState()
        {
            _applicationSharedDateTime = DateTime.MinValue;
            _applicationSharedByProfileId = "";
        }

        public bool ApplicationSharedRecently()
        {
            // Needs both a recorded share date and the current profile being the one that shared;
            // the 30-day age limit is enforced elsewhere by resetting this marker.
            return !_applicationSharedDateTime.Equals(DateTime.MinValue) && _profileId == _applicationSharedByProfileId;
        }

        public void SetAccessToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        public DateTime GetAccessTokenExpireTime()
        {
            return _accessTokenExpireTime;
        }

        public void SetAccessTokenExpireTime(DateTime accessTokenExpireTime)
        {
            _accessTokenExpireTime = accessTokenExpireTime;
        }

        public string GetProfileId()
        {
            return _profileId;
        }

        public void SetProfileId(string profileId)
        {
            _profileId = profileId;
        }

        public string GetProfileName()
        {
            return _profileName;
        }

        public string GetProfileEmailAddress()
        {
            return _profileEmail;
        }

        public void SetProfileName(string profileName)
        {
            _profileName = profileName;
        }

        public void SetProfileEmail(string profileEmail)
        {
            _profileEmail = profileEmail;
        }

        private bool AccessTokenValid()
        {
            // Valid means non-empty and not yet expired; a token whose expiry equals the current
            // time still counts as valid.
            return !string.IsNullOrEmpty(_accessToken) && DateTime.Now.CompareTo(_accessTokenExpireTime) <= 0;
        }

        public bool IsLoggedIn()
        {
            return IsConnected() && AccessTokenValid();
        }

        public bool IsConnected()
        {
            // Only the profile id counts, so a connected user may still have no usable token.
            return _profileId != null;
        }

        public bool HasExpiredToken()
        {
            // A null token is not expired, but an empty one is, since AccessTokenValid rejects
            // empty strings.
            return (_profileId != null) && (_accessToken != null) && (!AccessTokenValid());
        }

        public void ClearLoggedInState()
        {
            _accessToken = null;
            // The expiry is set to the current time, so the token counts as expired from this
            // moment even if a token is set later without a new expiry.
            _accessTokenExpireTime = DateTime.Now;
            _profileAvatar = null;
            _profileId = null;
            _profileName = null;
        }
    }
}
