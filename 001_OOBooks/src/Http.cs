/*
 * Sends one synchronous GET or POST and returns the response body as a string, with both public
 * methods passing through a shared Send. Send uses one timeout for connecting and for reading, and
 * can write a UTF-8 JSON body and a shell-key header. Every outcome, including exceptions, becomes
 * a string-or-null plus a status code. Calls share no state.
 */
using System.IO;
using System.Net;
using System.Text;

namespace OOBooks
{
    // Synchronous HTTP against the local server. Returns the response body (also
    // for error statuses) or null, and reports the status code in the out-param
    // (-1 = could not connect, -2 = timed out, 0 = other failure).
    static class Http
    {
        public static string Get(string url, int timeoutMs, out int status)
        {
            return Send("GET", url, null, null, timeoutMs, out status);
        }

        public static string Post(string url, string json, string shellKey, int timeoutMs, out int status)
        {
            return Send("POST", url, json, shellKey, timeoutMs, out status);
        }

        static string Send(string method, string url, string body, string shellKey, int timeoutMs, out int status)
        {
            // C# requires an out parameter to be set on every path, so it is set before anything
            // can throw.
            status = 0;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Proxy = null;                    // never route 127.0.0.1 through a proxy
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                // Each request opens and closes its own connection, so no socket is left pooled
                // between calls.
                req.KeepAlive = false;
                req.UserAgent = "OOBooks-Shell";
                if (shellKey != null) req.Headers["x-oo-shell-key"] = shellKey;
                if (body != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json";
                    // ContentLength is set before the request stream is opened, and the body is
                    // fully written before GetResponse sends the request.
                    req.ContentLength = b.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return rd.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest throws for 4xx and 5xx replies as well. When ex.Response is
                // present, its status and body are returned the same way as a success.
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    status = (int)resp.StatusCode;
                    try { using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return rd.ReadToEnd(); }
                    catch { return null; }
                }
                // With no response at all, a refused connection gives -1, a timeout gives -2, and
                // anything else, such as a name or protocol failure, gives 0.
                status = ex.Status == WebExceptionStatus.ConnectFailure ? -1
                       : ex.Status == WebExceptionStatus.Timeout ? -2 : 0;
                return null;
            }
            catch { status = 0; return null; }
        }
    }
}
