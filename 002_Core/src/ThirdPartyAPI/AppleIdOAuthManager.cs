using System;

namespace Core.ThirdPartyAPI
{
    /// <summary>
    /// Sign in with Apple: the reply is posted to the product's site, which shows the tokens and
    /// the signed identity token to the web dialog.
    /// </summary>
    public class AppleIdOAuthManager : OAuthManager
    {
        private const string AppleServiceId = "YOUR_APPLE_SERVICE_ID";
        private const string AppleClientSecret = "YOUR_APPLE_CLIENT_SECRET";

        public AppleIdOAuthManager(WebClientWrapper.IWebClient webClient) : base(webClient)
        {
        }

        protected override string ClientId => AppleServiceId;

        protected override string ClientSecret => AppleClientSecret;

        protected override string TokenEndpoint => "https://appleid.apple.com/auth/token";

        public override string RedirectURL => RedirectHost + "/appleid/authorised";

        public override string ErrorRedirectURL => RedirectHost + "/appleid/cancelled";

        public override string AuthorisationURL
        {
            get
            {
                return "https://appleid.apple.com/auth/authorize?client_id=" + Uri.EscapeDataString(ClientId) +
                       "&response_type=" + Uri.EscapeDataString("code id_token") +
                       "&response_mode=form_post&scope=" + Uri.EscapeDataString("name email") +
                       "&redirect_uri=" + Uri.EscapeDataString(RedirectURL);
            }
        }
    }
}
