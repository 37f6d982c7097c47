namespace Core.WebDialog
{
    /// <summary>
    /// What the web dialog opens: the page, how it is requested (post data and headers, null
    /// post data meaning a GET), its title, and the action that decides how the dialog reacts
    /// to each page it navigates to.
    /// </summary>
    public class WebDialogSpec
    {
        public WebDialogActions Action { get; set; }

        public string Title { get; set; }

        public string URL { get; set; }

        public string TargetFrame { get; set; }

        public string PostData { get; set; }

        public string Headers { get; set; }
    }
}
