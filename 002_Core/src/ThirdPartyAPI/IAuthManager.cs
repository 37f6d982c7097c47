/*
 * Defines the contract for holding access and refresh tokens. It registers tokens with an expiry,
 * refreshes the access token, and builds a basic-auth header. It also exposes the authorisation
 * and redirect URLs and an initialisable state.
 */
namespace Core.ThirdPartyAPI
{
    public interface IAuthManager
    {
        bool Authenticated { get; }

        bool HasAccessToken { get; }

        /// <summary>
        /// Kept apart from HasAccessToken, so a token can be present yet not count as valid.
        /// </summary>
        bool HasValidAccessToken { get; }

        bool HasRefreshToken { get; }

        string AccessToken { get; }

        string Base64EncodedBasicAuthHeader { get; }

        string AuthorisationURL { get; }

        string RedirectURL { get; }

        string ErrorRedirectURL { get; }

        AuthorisationState AuthState { get; }

        void InitialiseState(AuthorisationState state);

        void Clear();

        void RegisterAccessTokens(string accessToken, string refreshToken, int expiresIn);

        bool RefreshAccessToken();
    }
}
