/*
 * Stand-in for the Seltano server, for trying the program on this machine: an HttpListener bound to
 * 127.0.0.1 on the port given as the first argument. POST /api/terminals issues a terminal token;
 * POST /api/receipts keeps the number it is sent with such a token; GET /api/receipts lists them.
 * GET /dashboard is dashboard.html, for the window; a printer name as the second argument makes the
 * page approve this terminal for that printer by itself (the tests use it).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class Server
{
    static readonly List<string> Tokens = new List<string>(), Numbers = new List<string>();
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string auto;

    static void Main(string[] args)
    {
        auto = args.Length > 1 ? args[1] : null;
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        http.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0]);
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            try { Answer(c.Request, c.Response); }
            catch (Exception e) { Console.Error.WriteLine(e); }
            c.Response.Close();
        }
    }

    static void Answer(HttpListenerRequest req, HttpListenerResponse res)
    {
        string route = req.HttpMethod + " " + req.Url.AbsolutePath;
        if (route == "POST /api/terminals")
        {
            string token = Guid.NewGuid().ToString("N");
            Tokens.Add(token);
            Send(res, 200, new { token = token });
        }
        else if (route == "POST /api/receipts")
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !Tokens.Contains(auth.Substring(7)))
            {
                Send(res, 401, new { error = "unknown terminal" });
                return;
            }
            var body = Json.Deserialize<Dictionary<string, object>>(new StreamReader(req.InputStream).ReadToEnd());
            Numbers.Add(Convert.ToString(body["number"]));
            Send(res, 200, new { ok = true });
        }
        else if (route == "GET /api/receipts") Send(res, 200, new { numbers = Numbers });
        else if (route == "GET /dashboard")
        {
            Cookie lang = req.Cookies["pnm_lang"];
            byte[] page = Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dashboard.html"))
                .Replace("{{lang}}", lang == null ? "—" : WebUtility.HtmlEncode(lang.Value))
                .Replace("{{numbers}}", Numbers.Count == 0 ? "—" : WebUtility.HtmlEncode(string.Join("، ", Numbers)))
                .Replace("{{auto}}", Json.Serialize(auto)));
            res.ContentType = "text/html; charset=utf-8";
            res.OutputStream.Write(page, 0, page.Length);
        }
        else Send(res, 404, new { error = "not found" });
    }

    static void Send(HttpListenerResponse res, int status, object body)
    {
        byte[] b = Encoding.UTF8.GetBytes(Json.Serialize(body));
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.OutputStream.Write(b, 0, b.Length);
    }
}
