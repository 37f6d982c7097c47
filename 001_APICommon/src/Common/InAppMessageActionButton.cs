namespace APICommon.Common
{
    /// <summary>
    /// A button under an in-app message: its label and the address it opens.
    /// </summary>
    public class InAppMessageActionButton
    {
        public InAppMessageActionButton()
        {
        }

        public InAppMessageActionButton(string label, string url)
        {
            Label = label;
            Url = url;
        }

        public string Label { get; set; }

        public string Url { get; set; }
    }
}
