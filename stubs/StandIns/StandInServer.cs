// STAND-IN: steht für die Wikipedia-API, die Wikidata-API und einen Ollama-Server, die hier nicht
// erreichbar sind. Es beantwortet nur die Anfragen von WikipediaOnlineClient, WikidataClient und
// OllamaClient, berechnet aus der Anfrage und den Daten in Data/. Kein Sprachmodell: Übersetzungen
// kommen unverändert zurück, Antworten sind die ersten Sätze des Kontexts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class StandInServer : IDisposable
    {
        private const int EmbeddingSize = 256;

        private readonly HttpListener _listener = new HttpListener();
        private readonly JArray _articles;
        private readonly JArray _entities;

        public StandInServer(int port)
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            _articles = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "wikipedia.json")));
            _entities = JArray.Parse(File.ReadAllText(Path.Combine(dataDir, "wikidata.json")));

            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch
                {
                    return; // Listener geschlossen
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            try
            {
                string[] parts = ctx.Request.RawUrl.Split(new[] { '?' }, 2);
                string path = parts[0];
                var query = ParseQuery(parts.Length > 1 ? parts[1] : "");

                if (ctx.Request.HttpMethod == "POST")
                {
                    var body = JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    // Embeddings here are counts of hashed words in 256 slots, whatever model is
                    // named, unlike Ollama, which computes them with that model.
                    if (path == "/api/embeddings")
                        WriteJson(resp, new JObject { ["embedding"] = new JArray(Embed((string?)body["prompt"] ?? "")) });
                    else if (path == "/api/generate")
                        Generate(resp, (string?)body["model"] ?? "", Reply((string?)body["prompt"] ?? ""), (bool?)body["stream"] ?? true);
                    else
                        resp.StatusCode = 404;
                }
                else if (path.StartsWith("/api/rest_v1/page/summary/"))
                {
                    string title = Uri.UnescapeDataString(path.Substring("/api/rest_v1/page/summary/".Length)).Replace('_', ' ');
                    var article = FindArticle(title);
                    if (article == null)
                        resp.StatusCode = 404;
                    else
                        WriteJson(resp, new JObject
                        {
                            ["title"] = article["title"],
                            ["extract"] = article["paragraphs"]![0],
                            ["wikibase_item"] = article["wikibase_item"]
                        });
                }
                else if (path == "/w/api.php")
                {
                    WriteJson(resp, query.TryGetValue("action", out var action) ? Api(action, query) : null);
                }
                else
                {
                    resp.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                resp.StatusCode = 500;
            }
            finally
            {
                resp.Close();
            }
        }

        private JObject? Api(string action, Dictionary<string, string> query)
        {
            switch (action)
            {
                case "query" when query.ContainsKey("list"):
                    var hit = SearchArticle(query["srsearch"]);
                    return new JObject
                    {
                        ["query"] = new JObject
                        {
                            ["search"] = hit == null ? new JArray() : new JArray(new JObject { ["title"] = hit["title"] })
                        }
                    };

                case "query":
                    var article = FindArticle(query["titles"]);
                    var page = article == null
                        ? new JObject { ["title"] = query["titles"], ["missing"] = "" }
                        : new JObject { ["title"] = article["title"], ["extract"] = string.Join("\n", article["paragraphs"]!) };
                    return new JObject { ["query"] = new JObject { ["pages"] = new JObject { [article == null ? "-1" : "1"] = page } } };

                case "wbsearchentities":
                    string search = query["search"];
                    // Matches only German labels and aliases by prefix and ignores any language
                    // argument, unlike the Wikidata API, which searches in the requested language.
                    var found = _entities.Where(e =>
                        ((string?)e["labels"]?["de"] ?? "").StartsWith(search, StringComparison.OrdinalIgnoreCase) ||
                        (e["aliases"] ?? new JArray()).Any(a => ((string)a!).StartsWith(search, StringComparison.OrdinalIgnoreCase)));
                    return new JObject
                    {
                        ["search"] = new JArray(found.Select(e => new JObject { ["id"] = e["id"], ["label"] = e["labels"]?["de"] }))
                    };

                case "wbgetentities":
                    bool labelsOnly = query.TryGetValue("props", out var props) && props == "labels";
                    var entities = new JObject();
                    foreach (string id in query["ids"].Split('|'))
                    {
                        var e = _entities.FirstOrDefault(x => (string?)x["id"] == id);
                        entities[id] = e == null ? new JObject { ["id"] = id, ["missing"] = "" } : ToApiEntity(e, labelsOnly);
                    }
                    return new JObject { ["entities"] = entities };
            }
            return null;
        }

        // -------------------------------------------------------------------
        // Wikipedia
        // -------------------------------------------------------------------
        private JToken? FindArticle(string title) =>
            _articles.FirstOrDefault(a => string.Equals((string?)a["title"], title, StringComparison.OrdinalIgnoreCase));

        // Bester Artikel, der alle Suchwörter (ab 3 Zeichen) enthält; ein Treffer im Titel zählt doppelt
        private JToken? SearchArticle(string term)
        {
            var words = Words(term).Where(w => w.Length >= 3).Distinct().ToList();
            JToken? best = null;
            int bestScore = 0;
            foreach (var article in _articles)
            {
                var titleWords = new HashSet<string>(Words((string)article["title"]!));
                var textWords = new HashSet<string>(article["paragraphs"]!.SelectMany(p => Words((string)p!)));
                if (!words.All(w => titleWords.Contains(w) || textWords.Contains(w)))
                    continue;
                int score = words.Sum(w => titleWords.Contains(w) ? 2 : textWords.Contains(w) ? 1 : 0);
                if (score > bestScore)
                {
                    best = article;
                    bestScore = score;
                }
            }
            return best;
        }

        private static IEnumerable<string> Words(string text) =>
            Regex.Matches(text.ToLowerInvariant(), @"\w+").Cast<Match>().Select(m => m.Value);

        // -------------------------------------------------------------------
        // Wikidata: Daten in kurzer Form, Ausgabe in der Form der API
        // -------------------------------------------------------------------
        private static JObject ToApiEntity(JToken e, bool labelsOnly)
        {
            var api = new JObject { ["id"] = e["id"], ["labels"] = Texts(e["labels"]) };
            if (labelsOnly)
                return api;

            api["descriptions"] = Texts(e["descriptions"]);
            var claims = new JObject();
            foreach (JProperty prop in e["claims"] ?? new JObject())
            {
                claims[prop.Name] = new JArray(prop.Value.Select(c =>
                {
                    var qualifiers = new JObject();
                    foreach (JProperty q in c)
                    {
                        if (q.Name != "value")
                            qualifiers[q.Name] = new JArray(Snak(q.Name, (string)q.Value!));
                    }
                    return new JObject { ["mainsnak"] = Snak(prop.Name, (string)c["value"]!), ["type"] = "statement", ["qualifiers"] = qualifiers };
                }));
            }
            api["claims"] = claims;
            return api;
        }

        private static JObject Texts(JToken? byLanguage)
        {
            var result = new JObject();
            foreach (JProperty p in byLanguage ?? new JObject())
                result[p.Name] = new JObject { ["language"] = p.Name, ["value"] = p.Value };
            return result;
        }

        // Werte mit '+' sind Zeitpunkte, alle anderen Verweise auf Objekte
        private static JObject Snak(string property, string value) => new JObject
        {
            ["snaktype"] = "value",
            ["property"] = property,
            ["datavalue"] = value.StartsWith("+")
                ? new JObject { ["value"] = new JObject { ["time"] = value, ["precision"] = 11 }, ["type"] = "time" }
                : new JObject { ["value"] = new JObject { ["entity-type"] = "item", ["id"] = value }, ["type"] = "wikibase-entityid" }
        };

        // -------------------------------------------------------------------
        // Ollama: kein Modell, sondern einfache Regeln je Art des Prompts
        // -------------------------------------------------------------------
        private static string Reply(string prompt)
        {
            if (prompt.Contains("Übersetze"))
            {
                int start = prompt.IndexOf("Text:\n") + "Text:\n".Length;
                return prompt.Substring(start, prompt.LastIndexOf("\n\nÜbersetzung") - start);
            }

            if (prompt.Contains("JA oder NEIN"))
                return "NEIN";

            var lines = prompt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (prompt.Contains("Suchbegriffe"))
            {
                string frage = lines.First(l => l.StartsWith("Frage:")).Substring("Frage:".Length);
                var terms = Regex.Matches(frage, @"\b\p{Lu}\w{3,}").Cast<Match>().Select(m => m.Value).Distinct().Take(3);
                return string.Join("\n", terms);
            }

            // Antwort: die ersten zwei Sätze der Passage nach der ersten Zeile "Artikel:"
            string passage = string.Join(" ", lines
                .SkipWhile(l => !l.StartsWith("Artikel:"))
                .Skip(1)
                .TakeWhile(l => l.Trim().Length > 0));
            return string.Join(" ", Regex.Split(passage.Trim(), @"(?<=[.!?])\s+").Take(2));
        }

        /// <summary>
        /// Any model name is accepted here and only echoed back; Ollama answers an unknown model
        /// with an error.
        /// </summary>
        private static void Generate(HttpListenerResponse resp, string model, string text, bool stream)
        {
            if (!stream)
            {
                WriteJson(resp, new JObject { ["model"] = model, ["response"] = text, ["done"] = true });
                return;
            }

            // NDJSON, ein Wort je Zeile, zuletzt "done": true
            resp.ContentType = "application/x-ndjson";
            resp.SendChunked = true;
            using (var writer = new StreamWriter(resp.OutputStream, new UTF8Encoding(false)))
            {
                foreach (Match word in Regex.Matches(text, @"\S+\s*"))
                {
                    writer.WriteLine(new JObject { ["model"] = model, ["response"] = word.Value, ["done"] = false }.ToString(Formatting.None));
                    writer.Flush();
                }
                writer.WriteLine(new JObject { ["model"] = model, ["response"] = "", ["done"] = true }.ToString(Formatting.None));
            }
        }

        // Gehashter Wortbeutel: Texte mit gemeinsamen Wörtern liegen nah beieinander
        private static float[] Embed(string text)
        {
            var vector = new float[EmbeddingSize];
            foreach (string word in Words(text))
            {
                uint hash = 2166136261;
                foreach (char c in word)
                    hash = (hash ^ c) * 16777619;
                vector[hash % EmbeddingSize] += 1f;
            }
            return vector;
        }

        // -------------------------------------------------------------------
        // HTTP
        // -------------------------------------------------------------------
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                result[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return result;
        }

        private static void WriteJson(HttpListenerResponse resp, JObject? json)
        {
            if (json == null)
            {
                resp.StatusCode = 400;
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
