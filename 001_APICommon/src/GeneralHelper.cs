using System.Text.RegularExpressions;

namespace APICommon
{
    /// <summary>
    /// General checks shared by the library and its callers.
    /// </summary>
    public static class GeneralHelper
    {
        private static readonly Regex EmailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.Compiled);

        /// <summary>
        /// True for an address of the form name@domain.tld (surrounding spaces are ignored).
        /// </summary>
        public static bool IsValidEmail(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
                return false;

            var trimmed = emailAddress.Trim();
            return EmailRegex.IsMatch(trimmed) && !trimmed.Contains("..");
        }
    }
}
