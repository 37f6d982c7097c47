/*
 * Lists the actions a web dialog can carry out: sign-in and sign-out for several services,
 * sharing, a standard form, feedback and newsletter signup.
 */
namespace Core.WebDialog
{
    public enum WebDialogActions
    {
        AppleIdLogin,
        AppleIdLogout,
        SpotifyLogin,
        SpotifyLogout,
        FacebookLogin,
        FacebookLogout,
        FacebookShare,
        StandardForm,
        SendFeedback,
        NewsletterSignup
    }
}
