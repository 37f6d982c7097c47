// Stand-in for the SHDocVw interop assembly (the Internet Explorer ActiveX control's interface),
// which does not exist off Windows. WebDialogGUI's ExtendedWebBrowser casts its ActiveXInstance to
// this interface; nothing calls a member of it, so it declares none.
namespace SHDocVw
{
    public interface WebBrowser
    {
    }
}
