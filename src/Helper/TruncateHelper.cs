/*
 * Builds a length-limited preview of HTML content for MVC views.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;

namespace QuanoVex.Helper
{
    public static class TruncateHelper
    {
        public static MvcHtmlString TruncateHtml(this HtmlHelper htmlHelper, string html, int length)
        {
            var plainText = Regex.Replace(html ?? "", "<.*?>", string.Empty);
            // Input that is short enough keeps its original markup, tags included.
            if (plainText.Length <= length)
                return MvcHtmlString.Create(html ?? "");

            // With length 5, "<b>Hello world</b>" becomes the encoded text "Hello...".
            var truncated = plainText.Substring(0, length) + "...";
            return MvcHtmlString.Create(HttpUtility.HtmlEncode(truncated));
        }
    }
}
