/*
 * Lists the stages of a shopping-cart buy flow, from loading and login to adding tracks, obtaining
 * cookies, or being not capable.
 */
namespace Core.ShoppingCartLogic
{
    public enum BuyStage
    {
        Loading,
        Login,
        LoggedIn,
        AddingTracks,
        TracksAdded,
        WaitingForCookies,
        GotCookies,
        NotCapable
    }
}
