using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WikipediaRagWinForms.Services
{
    /// <summary>
    /// Client der Ollama-HTTP-API (Einstellung OLLAMA_HOST). Ein abgebrochenes Token beendet jeden
    /// Aufruf mit OperationCanceledException; andere Fehler liefern ein leeres Ergebnis.
    /// </summary>
    public class OllamaClient
    {
        private const string EmbeddingModel = "nomic-embed-text";

        // Ein echtes Modell kann minutenlang rechnen, daher kein Zeitlimit
        private readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// The host is read once, when the client is built, so changing OLLAMA_HOST later does not
        /// affect it. Trimming the trailing slash keeps paths like "/api/generate" from getting a
        /// double slash.
        /// </summary>
        private readonly string _host = (Environment.GetEnvironmentVariable("OLLAMA_HOST") ?? "http://localhost:11434").TrimEnd('/');

        // Vom Fenster auf das gewählte Modell gesetzt
        public string Model { get; set; } = "llama3.1";

        public async Task<string> GenerateAsync(string prompt, CancellationToken token)
        {
            // A missing server, an error status or a body that is not JSON all give "".
            using (var resp = await PostAsync("/api/generate", GenerateBody(prompt, false), HttpCompletionOption.ResponseContentRead, token))
            {
                var root = await ReadJsonAsync(resp);
                return (string?)root?["response"] ?? "";
            }
        }

        // Antwort als NDJSON: jede Zeile trägt ein Stück in "response", die letzte "done": true
        public async Task GenerateStreamAsync(string prompt, Action<string> onToken, CancellationToken token)
        {
            // ResponseHeadersRead returns once the headers arrive, so pieces can be passed on
            // while the model is still writing.
            using (var resp = await PostAsync("/api/generate", GenerateBody(prompt, true), HttpCompletionOption.ResponseHeadersRead, token))
            {
                if (resp == null)
                    return;

                // Beim Abbrechen die Verbindung schließen, damit ein wartendes Lesen endet
                using (token.Register(resp.Dispose))
                {
                    try
                    {
                        var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(), Encoding.UTF8);
                        string? line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line))
                                continue;

                            // A line that is not JSON throws here; the catch below passes that on
                            // as it is unless the token was cancelled.
                            var part = JObject.Parse(line);
                            var piece = (string?)part["response"];
                            if (!string.IsNullOrEmpty(piece))
                                onToken(piece);
                            // Stops at "done" without reading to the end of the stream.
                            if ((bool?)part["done"] == true)
                                break;

                            // Vor dem nächsten Lesen prüfen: die Verbindung ist dann schon geschlossen
                            token.ThrowIfCancellationRequested();
                        }
                    }
                    catch (Exception)
                    {
                        // After cancelling, the closed connection makes the read fail with some
                        // other exception; this turns that into OperationCanceledException.
                        token.ThrowIfCancellationRequested();
                        throw;
                    }
                }
            }
        }

        public async Task<List<float>?> GetEmbeddingAsync(string text, CancellationToken token)
        {
            // Embeddings always use this fixed model, whatever Model is set to.
            var body = new JObject { ["model"] = EmbeddingModel, ["prompt"] = text };
            using (var resp = await PostAsync("/api/embeddings", body, HttpCompletionOption.ResponseContentRead, token))
            {
                var root = await ReadJsonAsync(resp);
                // null when there is no response or no "embedding" array.
                return (root?["embedding"] as JArray)?.Select(v => (float)v).ToList();
            }
        }

        private JObject GenerateBody(string prompt, bool stream) =>
            new JObject { ["model"] = Model, ["prompt"] = prompt, ["stream"] = stream };

        // null, wenn der Server fehlt oder einen Fehler meldet; ein Abbruch geht an den Aufrufer
        private async Task<HttpResponseMessage?> PostAsync(string path, JObject body, HttpCompletionOption completion, CancellationToken token)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _host + path)
                {
                    Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
                };
                var resp = await _http.SendAsync(request, completion, token).ConfigureAwait(false);
                // On an error status the response is disposed here, because callers only get null.
                if (resp.IsSuccessStatusCode)
                    return resp;

                resp.Dispose();
                return null;
            }
            catch (Exception)
            {
                // Only a cancelled token propagates; connection failures give null.
                token.ThrowIfCancellationRequested();
                return null;
            }
        }

        private static async Task<JObject?> ReadJsonAsync(HttpResponseMessage? resp)
        {
            if (resp == null)
                return null;

            try
            {
                return JObject.Parse(await resp.Content.ReadAsStringAsync());
            }
            catch
            {
                return null;
            }
        }
    }
}
