/* Stand-in for DeepL's translation server (api.deepl.com), which this machine can't reach.
 * It is not DeepL: a small HTTP server on 127.0.0.1 that serves POST /v2/translate with DeepL's
 * request and answer shapes, 403 for any key but the one on its command line, 400 without text
 * or target_lang, and a word-for-word translation through words.txt (Danish-English; unknown
 * words stay, case and punctuation are kept).
 * Run: mono DeepLStub.exe <port> <key>, then DeepLUrl=http://127.0.0.1:<port> in settings.ini. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeepLStub
{
    public static class Program
    {
        // dansk → britisk og amerikansk engelsk, og engelsk → dansk
        private static readonly Dictionary<string, string> Gb = new Dictionary<string, string>(), Us = new Dictionary<string, string>(), Da = new Dictionary<string, string>();
        private static readonly Regex Word = new Regex(@"\p{L}+");

        static Program()
        {
            using (var r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("words.txt"), Encoding.UTF8))
                for (string line; (line = r.ReadLine()) != null;)
                {
                    string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length < 2 || w[0].StartsWith("#")) continue;
                    Add(Gb, w[0], w[1]);
                    Add(Us, w[0], w[w.Length - 1]);
                    for (int i = 1; i < w.Length; i++) Add(Da, w[i].ToLowerInvariant(), w[0]);
                }
        }

        private static void Add(Dictionary<string, string> d, string key, string value)
        {
            if (!d.ContainsKey(key)) d[key] = value;
        }

        public static void Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: mono DeepLStub.exe <port> <key>");
                Environment.ExitCode = 2;
                return;
            }
            Start(port, args[1]);
            Console.WriteLine("DeepL stand-in on http://127.0.0.1:" + port + ", key " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves on a background thread until the listener is stopped.</summary>
        public static HttpListener Start(int port, string key)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { Answer(listener.GetContext(), key); } catch { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext c, string key)
        {
            var form = new Dictionary<string, List<string>>();
            using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                foreach (string pair in r.ReadToEnd().Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq <= 0) continue;
                    string name = WebUtility.UrlDecode(pair.Substring(0, eq));
                    if (!form.ContainsKey(name)) form[name] = new List<string>();
                    form[name].Add(WebUtility.UrlDecode(pair.Substring(eq + 1)));
                }
            string to = form.ContainsKey("target_lang") ? form["target_lang"][0].ToUpperInvariant() : "";
            if (c.Request.HttpMethod != "POST" || c.Request.Url.AbsolutePath != "/v2/translate")
                Send(c, 404, "{\"message\":\"Not found\"}");
            else if (c.Request.Headers["Authorization"] != "DeepL-Auth-Key " + key)
                Send(c, 403, "{\"message\":\"Authorization failure, check auth_key\"}");
            else if (!form.ContainsKey("text") || (to != "DA" && !to.StartsWith("EN")))
                Send(c, 400, "{\"message\":\"Bad request. Reason: Parameter 'text' or 'target_lang' missing or not supported.\"}");
            else
            {
                var parts = new List<string>();
                foreach (string text in form["text"])
                {
                    // sproget er det, flest af de kendte ord hører til
                    int da = 0, en = 0;
                    foreach (Match m in Word.Matches(text))
                    {
                        if (Gb.ContainsKey(m.Value.ToLowerInvariant())) da++;
                        if (Da.ContainsKey(m.Value.ToLowerInvariant())) en++;
                    }
                    string from = form.ContainsKey("source_lang") ? form["source_lang"][0].ToUpperInvariant() : en > da ? "EN" : "DA";
                    var map = from == to.Substring(0, 2) ? null : to == "DA" ? Da : to == "EN-US" ? Us : Gb;
                    string result = map == null ? text : Word.Replace(text, m =>
                    {
                        string t;
                        return map.TryGetValue(m.Value.ToLowerInvariant(), out t) ? Case(m.Value, t) : m.Value;
                    });
                    parts.Add("{\"detected_source_language\":\"" + from + "\",\"text\":" + Json(result) + "}");
                }
                Send(c, 200, "{\"translations\":[" + string.Join(",", parts) + "]}");
            }
        }

        // HUS → HOUSE, Hus → House, hus → house
        private static string Case(string word, string t)
        {
            if (word.Length > 1 && word == word.ToUpperInvariant()) return t.ToUpperInvariant();
            return char.IsUpper(word[0]) ? char.ToUpperInvariant(t[0]) + t.Substring(1) : t;
        }

        private static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char ch in s)
                sb.Append(ch == '"' || ch == '\\' ? "\\" + ch : ch == '\n' ? "\\n" : ch < ' ' ? "\\u" + ((int)ch).ToString("x4") : ch.ToString());
            return sb.Append('"').ToString();
        }

        private static void Send(HttpListenerContext c, int status, string json)
        {
            byte[] b = Encoding.UTF8.GetBytes(json);
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
