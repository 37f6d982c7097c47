/*
 * Lists the kinds of browser content that can be modified: HTML, JavaScript or cookies.
 */
namespace Core.ShoppingCartLogic
{
    public enum BrowserModifyType
    {
        HtmlContent,
        JavascriptContent,
        Cookies
    }
}
