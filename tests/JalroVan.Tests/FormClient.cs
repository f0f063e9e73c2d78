/*
 * Drives the host's pages as a browser would for tests, keeping the last response's status,
 * Location header and body in public fields. Get and Post both build a request through Create and
 * hand it to Send, which fills those fields and returns the client so calls chain. Post rebuilds
 * the form from the previous response's body, so a Get must come first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace JalroVan.Tests
{
    /// <summary>
    /// A browser-like client for the host's pages: GET, then POST the form back with its hidden
    /// fields, its inputs' values and the changes given. Redirects are not followed.
    /// </summary>
    public sealed class FormClient
    {
        /// <summary>
        /// Send sets these from every response, error ones included; mLocation is null when the
        /// response has no Location header.
        /// </summary>
        public int mStatus;
        public string mPage;
        public string mLocation;

        public FormClient Get(string url, string referer = null)
        {
            var request = Create(url);
            request.Referer = referer;
            return Send(request);
        }

        public FormClient Post(string url, Dictionary<string, string> changes)
        {
            var fields = new Dictionary<string, string>();
            // Every name attribute on the page, in page order, used to turn the short keys of
            // changes into full control names.
            var names = Regex.Matches(mPage, "name=\"([^\"]*)\"").Cast<Match>().Select(it => HttpUtility.HtmlDecode(it.Groups[1].Value)).ToList();
            foreach (Match input in Regex.Matches(mPage, "<input[^>]*>"))
            {
                var name = Attribute(input.Value, "name");
                var type = Attribute(input.Value, "type");
                // Only inputs typed hidden or text and checked checkboxes are sent; a checkbox
                // without a value sends "on", and an input with no type attribute is left out.
                if (name != null && (type == "hidden" || type == "text" || (type == "checkbox" && input.Value.Contains("checked"))))
                    fields[name] = Attribute(input.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match select in Regex.Matches(mPage, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
            {
                // Only an option written exactly as selected="selected" followed by value counts;
                // a select without such an option sends nothing.
                var selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (selected.Success)
                    fields[HttpUtility.HtmlDecode(select.Groups[1].Value)] = HttpUtility.HtmlDecode(selected.Groups[1].Value);
            }
            // TrimStart drops the line breaks that follow the opening tag, which a browser leaves
            // out of the value.
            foreach (Match textArea in Regex.Matches(mPage, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                fields[HttpUtility.HtmlDecode(textArea.Groups[1].Value)] = HttpUtility.HtmlDecode(textArea.Groups[2].Value).TrimStart('\r', '\n');
            foreach (var change in changes)
            {
                // A key matches a name equal to it or ending in $ and the key, so "Title" finds
                // "ctl00$Main$Title"; the first match in page order wins, and a key found nowhere
                // is posted as given. A null value removes the field, as when unchecking a box.
                var name = names.Concat(new[] { change.Key }).First(it => it == change.Key || it.EndsWith("$" + change.Key));
                if (change.Value == null)
                    fields.Remove(name);
                else
                    fields[name] = change.Value;
            }
            var request = Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var body = Encoding.UTF8.GetBytes(string.Join("&", fields.Select(it => HttpUtility.UrlEncode(it.Key) + "=" + HttpUtility.UrlEncode(it.Value))));
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return Send(request);
        }

        /// <summary>
        /// The text of the element whose id ends with the given one, or the value of such an input.
        /// </summary>
        public string Text(string id)
        {
            // The id goes into the pattern unescaped and must end right at the closing quote; the
            // text is only what comes before the element's first child tag.
            var element = Regex.Match(mPage, "<(\\w+)[^>]*id=\"[^\"]*" + id + "\"[^>]*>([^<]*)");
            if (!element.Success)
                return null;
            return element.Groups[1].Value == "input" ? Attribute(element.Value, "value") : HttpUtility.HtmlDecode(element.Groups[2].Value);
        }

        private static string Attribute(string tag, string name)
        {
            var attribute = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return attribute.Success ? HttpUtility.HtmlDecode(attribute.Groups[1].Value) : null;
        }

        /// <summary>
        /// The example host's user (its nginx stands in for Windows sign-in).
        /// </summary>
        private static HttpWebRequest Create(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers["Authorization"] = "Basic " + System.Convert.ToBase64String(Encoding.ASCII.GetBytes("user1:user1"));
            return request;
        }

        private FormClient Send(HttpWebRequest request)
        {
            // Redirects stay unfollowed so a 3xx status and mLocation can be checked; error
            // statuses raise WebException, whose response is read the same way, while failures
            // with no response still throw.
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exception) when (exception.Response != null)
            {
                response = (HttpWebResponse)exception.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                mStatus = (int)response.StatusCode;
                mLocation = response.Headers["Location"];
                mPage = reader.ReadToEnd();
            }
            return this;
        }
    }
}
