using HtmlAgilityPack;
using System;

namespace ElreTec.Core.Extensions
{
    public static class CoreExtensions
    {
        /// <summary>
        /// The exception's message followed by the messages of its inner exceptions.
        /// </summary>
        public static string GetFullMessage(this Exception ex)
        {
            string msg = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                msg += " " + inner.Message;
            return msg;
        }

        public static string DoFormat(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// The inner HTML of the &lt;body&gt; element if the text has one, otherwise the text unchanged
        /// (null stays null).
        /// </summary>
        public static string ExtractHtmlContentFromBodyTag(this string html)
        {
            if (string.IsNullOrEmpty(html) || html.IndexOf("<body", StringComparison.OrdinalIgnoreCase) < 0)
                return html;
            var doc = new HtmlDocument();
            doc.LoadHtml(html);
            HtmlNode body = doc.DocumentNode.SelectSingleNode("//body");
            return body == null ? html : body.InnerHtml;
        }
    }
}
