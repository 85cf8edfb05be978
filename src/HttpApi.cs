/*
 * Sends JSON requests to a server and turns the replies, including error statuses, into
 * string-keyed dictionaries. Send builds the request, serializes any body and passes the response
 * to Read. When the server answers with an error status, Read still parses the body, so its
 * "error" field can become the message of an ApiException that carries the status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;


namespace Seltano
{
    /// <summary>
    /// Raised by Send for a non-success HTTP status; for example a 401 reply with body
    /// {"error":"expired"} gives Status 401 and message "expired".
    /// </summary>
    internal class ApiException : Exception
    {
        public readonly int Status;
        public ApiException(int status, string message) : base(message) { Status = status; }
    }
    internal static class Api
    {
        /// <summary>
        /// server and path are joined as plain text, which is why callers trim the trailing slash
        /// from server.
        /// </summary>
        public static Dictionary<string, object> Send(string server, string method, string path,
            string token, object body)
        {
            var req = (HttpWebRequest)WebRequest.Create(server + path);
            req.Method = method;
            // 15000 ms, i.e. 15 seconds.
            req.Timeout = 15000;
            req.UserAgent = "Seltano/" + App.Version;
            req.Accept = "application/json";
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
            if (body != null)
            {
                byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                req.ContentType = "application/json";
                // The length is the UTF-8 byte count, not the character count, so Arabic text in
                // the body is sized correctly.
                req.ContentLength = raw.Length;
                using (Stream s = req.GetRequestStream()) s.Write(raw, 0, raw.Length);
            }
            try
            {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) return Read(res);
            }
            catch (WebException e)
            {
                HttpWebResponse res = e.Response as HttpWebResponse;
                // With no HTTP response (DNS failure, timeout) the original WebException is
                // rethrown, so callers see it rather than an ApiException.
                if (res == null) throw;
                Dictionary<string, object> msg = Read(res);
                object err;
                throw new ApiException((int)res.StatusCode,
                    msg.TryGetValue("error", out err) ? Convert.ToString(err) : res.StatusCode.ToString());
            }
        }
        static Dictionary<string, object> Read(HttpWebResponse res)
        {
            using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                try
                {
                    string text = r.ReadToEnd();
                    var ser = new JavaScriptSerializer();
                    // An empty body, non-JSON text or a JSON null all yield an empty dictionary,
                    // so Send never returns null.
                    return ser.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
                }
                catch { return new Dictionary<string, object>(); }
            }
        }
    }
}
