#nullable enable

namespace LantaLin.Core.Hub
{
    using System;
    using System.Net.Http;

    /// <summary>
    /// 301/308 follow rule and the next request a redirect asks for. 301 and
    /// 302 turn POST into GET.
    /// Constructed request or null.
    /// </summary>
    internal static class HubRedirect
    {
        /// <summary>
        /// Follow a 301/308 only when nothing but the host changed (proposed
        /// request from <see cref="Proposed"/>); the key moves too. Anything
        /// else comes back null and the caller settles for the 301 itself.
        /// </summary>
        public static HttpRequestMessage? Follow(HttpRequestMessage original, HttpRequestMessage proposed, int status)
        {
            if (status != 301 && status != 308)
            {
                return null;
            }

            var from = original.RequestUri;
            var to = proposed.RequestUri;

            if (from == null || !from.IsAbsoluteUri || to == null || !to.IsAbsoluteUri)
            {
                return null;
            }

            if (from.Scheme != Uri.UriSchemeHttps || to.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            if (to.AbsolutePath != from.AbsolutePath || to.Query != from.Query)
            {
                return null;
            }

            // Because Proposed rewrites a POST under 301 to GET, that case stops here and is never
            // followed.
            if (proposed.Method != original.Method)
            {
                return null;
            }

            // The key is copied only after both ends proved HTTPS with the same path, query and
            // method.
            proposed.Headers.Authorization = original.Headers.Authorization;

            return proposed;
        }

        /// <summary>
        /// The host that actually answered, when it is where the hub moved.
        /// Same host and port stays put; wrong scheme never upgrades.
        /// </summary>
        public static Uri? Moved(Uri hub, Uri? answeredFrom)
        {
            if (answeredFrom is null || !answeredFrom.IsAbsoluteUri || answeredFrom.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            if (string.Equals(answeredFrom.Host, hub.Host, StringComparison.OrdinalIgnoreCase)
                && Port(answeredFrom) == Port(hub))
            {
                return null;
            }

            // Keeps the hub's path and query and swaps only host and port; -1 means the default
            // port.
            var moved = new UriBuilder(hub) { Scheme = Uri.UriSchemeHttps, Host = answeredFrom.Host.ToLowerInvariant(), Port = Port(answeredFrom) ?? -1 };

            return moved.Uri;
        }

        /// <summary>
        /// What the server means for the next request, before the caller takes
        /// it: Location resolved against the URL sent, method and body settled.
        /// Null when the answer asks for no further request.
        /// </summary>
        public static HttpRequestMessage? Proposed(HttpRequestMessage current, HttpResponseMessage response, byte[]? body)
        {
            var location = response.Headers.Location;
            var baseUri = current.RequestUri;

            if (location is null || baseUri is null)
            {
                return null;
            }

            var status = (int)response.StatusCode;
            var method = current.Method;

            // 301 and 302 turn only POST into GET; 303 turns every method but HEAD into GET, so a
            // HEAD answered by 303 stays HEAD.
            if (((status is 301 or 302) && method == HttpMethod.Post) || (status == 303 && method != HttpMethod.Head))
            {
                method = HttpMethod.Get;
            }

            var proposed = new HttpRequestMessage(method, location.IsAbsoluteUri ? location : new Uri(baseUri, location));

            // The body is replayed only when the method survived, so a request rewritten to GET
            // never carries the old body.
            if (method == current.Method && body != null && current.Content != null)
            {
                proposed.Content = new ByteArrayContent(body);
                proposed.Content.Headers.ContentType = current.Content.Headers.ContentType;
            }

            return proposed;
        }

        private static int? Port(Uri url) => url.IsDefaultPort ? null : url.Port;
    }
}
