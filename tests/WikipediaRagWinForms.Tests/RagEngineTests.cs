/*
 * xUnit tests that run RagEngine end to end against a StandInServer and check the marker texts in
 * its streamed output. StandInFixture picks a free loopback port, starts the server there and
 * points WIKIPEDIA_URL, WIKIDATA_URL and OLLAMA_HOST at it. The fixture exists before any test in
 * RagEngineTests runs. Each test builds a WikipediaOnlineClient and an OllamaClient, collects
 * every streamed chunk into one string and asserts on sections such as facts, articles, answer,
 * fact check and timings.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIns;
using WikipediaRagWinForms.Rag;
using WikipediaRagWinForms.Services;
using Xunit;

namespace WikipediaRagWinForms.Tests
{
    // Startet den Stand-in auf einem freien Port und richtet die drei Einstellungen darauf
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Kept for the fixture's lifetime so the server keeps answering until xUnit calls Dispose
        /// after the last test in the class.
        /// </summary>
        private readonly StandInServer _server;

        public StandInFixture()
        {
            int port = FreePort();
            _server = new StandInServer(port);
            // All three variables get the same address, so one server answers the Wikipedia,
            // Wikidata and Ollama requests. They are process-wide, so clients created later in any
            // test use them.
            foreach (var name in new[] { "WIKIPEDIA_URL", "WIKIDATA_URL", "OLLAMA_HOST" })
                Environment.SetEnvironmentVariable(name, $"http://127.0.0.1:{port}");
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port. The listener is stopped
        /// right away so that port can be handed on to the server or used as an address where
        /// nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    public class RagEngineTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// The fixture parameter is unused, but requesting it makes xUnit create the fixture before
        /// the first test of this class.
        /// </summary>
        public RagEngineTests(StandInFixture standIn)
        {
        }

        // Wie MainForm: ein Wikipedia-Client, ein Ollama-Client mit dem gewählten Modell, eine RagEngine
        private static async Task<string> AskAsync(string question, string model, string language, OllamaClient? ollama = null)
        {
            // A caller may pass its own client, as the absent-server test does. Otherwise a new
            // one is built from the current environment.
            ollama ??= new OllamaClient();
            ollama.Model = model;
            var engine = new RagEngine(new WikipediaOnlineClient(), ollama);
            var output = new StringBuilder();
            // Chunks are appended in arrival order, so the returned string is the whole streamed
            // output.
            await engine.AskStreamAsync(question, model, language, chunk => output.Append(chunk), CancellationToken.None);
            return output.ToString();
        }

        /// <summary>
        /// Returns the trimmed text after the first start marker and before the next end marker.
        /// For example, "Antwort: Ja --- X" with "Antwort:" and "---" gives from = 8, end at 12, so
        /// Substring(8, 4) is " Ja " and the result is "Ja". If the end marker is absent, Substring
        /// throws.
        /// </summary>
        private static string Between(string text, string start, string end)
        {
            int from = text.IndexOf(start) + start.Length;
            return text.Substring(from, text.IndexOf(end, from) - from).Trim();
        }

        [Fact]
        public async Task German_ShowsFactsArticlesAnswerFactCheckAndTimings()
        {
            // Amtsbegriff vorn: Wikidata sucht nach dem Namen
            string output = await AskAsync("Bundeskanzler Merz", "llama3.1", "de");

            Assert.Contains("Bezeichnung: Friedrich Merz", output);
            Assert.Contains("Position(en):", output);
            Assert.Contains(" - Mitglied des Deutschen Bundestages", output);
            Assert.Contains("Amtsbeginn: 06. Mai 2025", output);
            Assert.DoesNotContain("Amtsende", output);
            Assert.Contains("Vorgänger: Olaf Scholz", output);
            Assert.Contains("Geburtsdatum: 11. November 1955", output);
            Assert.Contains("Verwendete Artikel:", output);
            Assert.Contains(" - Friedrich Merz", output);
            Assert.Contains(" - Bundeskanzler (Deutschland)", output);

            string answer = Between(output, "Antwort:", "--- Faktenprüfung (Deutsch) ---");
            Assert.NotEmpty(answer);
            // The fact-check section must repeat the answer word for word.
            Assert.Equal(answer, Between(output, "--- Faktenprüfung (Deutsch) ---", "KI-Antwort:"));
            // The three timing lines must appear in this order, separated by CRLF.
            Assert.Matches(@"KI-Antwort: \d+ ms\r\nFactCheck: \d+ ms\r\nGesamt: \d+ ms", output);
            Assert.DoesNotContain("Übersetzung/Translation", output);
        }

        [Fact]
        public async Task English_ShowsEnglishLabelsAndTranslatesTheAnswerBack()
        {
            string output = await AskAsync("Merz Bundeskanzler", "llama3.1", "en");

            Assert.Contains("Beschreibung: German politician (CDU), Chancellor of Germany since 2025", output);
            string verified = Between(output, "--- Faktenprüfung (Deutsch) ---", "--- Übersetzung/Translation/Traducción ---");
            Assert.NotEmpty(verified);
            // In English the verified German text and the translation section must match.
            Assert.Equal(verified, Between(output, "--- Übersetzung/Translation/Traducción ---", "KI-Antwort:"));
        }

        // Abbruch beim Fakten-Block (nächste Anfrage) und beim ersten gestreamten Wort der Antwort
        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public async Task Cancel_EndsTheRunningQuestion(int cancelAtChunk)
        {
            var cts = new CancellationTokenSource();
            var engine = new RagEngine(new WikipediaOnlineClient(), new OllamaClient());
            int chunks = 0;

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                engine.AskStreamAsync("Merz Bundeskanzler", "llama3.1", "de", _ =>
                {
                    // The callback cancels on chunk 1 (the facts block) or chunk 3 (the first
                    // streamed answer word), as the comment above says.
                    if (++chunks == cancelAtChunk)
                        cts.Cancel();
                }, cts.Token));
            // Exactly cancelAtChunk chunks means nothing was streamed after cancelling.
            Assert.Equal(cancelAtChunk, chunks);
        }

        [Fact]
        public async Task RagConfigInWorkingDirectory_LimitsTheChunks()
        {
            // The file is written to the working directory. Deleting it in finally keeps the
            // one-chunk limit out of the other tests.
            File.WriteAllText("ragconfig.json", "{ \"MaxTotalChunks\": 1 }");
            try
            {
                string output = await AskAsync("Merz Bundeskanzler", "llama3.1", "de");

                Assert.Contains(" - Friedrich Merz", output);
                Assert.DoesNotContain(" - Bundeskanzler (Deutschland)", output);
            }
            finally
            {
                File.Delete("ragconfig.json");
            }
        }

        [Fact]
        public async Task UnknownQuestion_AbsentModelServer_AndQwenModel()
        {
            string unknown = await AskAsync("Quantenchromodynamik", "llama3.1", "de");
            Assert.Contains("--- Strukturierte Fakten (Wikidata): Keine Daten gefunden ---", unknown);
            Assert.Contains("Wikipedia: Keine passenden Artikel gefunden.", unknown);
            Assert.DoesNotContain("Antwort:", unknown);

            // Ohne Ollama-Server: Frage statt Suchbegriffen, Abschnitte ungeordnet, leere Antwort, kein Fehler
            string host = Environment.GetEnvironmentVariable("OLLAMA_HOST");
            // OLLAMA_HOST points to a free port only while this client is constructed, then it is
            // restored so later clients reach the server again.
            Environment.SetEnvironmentVariable("OLLAMA_HOST", $"http://127.0.0.1:{StandInFixture.FreePort()}");
            var absent = new OllamaClient();
            Environment.SetEnvironmentVariable("OLLAMA_HOST", host);
            string noModel = await AskAsync("Merz Bundeskanzler", "llama3.1", "de", absent);
            Assert.Contains("Verwendete Artikel:", noModel);
            // With no model server the answer is empty, yet the run still reaches the timings.
            Assert.Empty(Between(noModel, "Antwort:", "--- Faktenprüfung (Deutsch) ---"));
            Assert.Contains("Gesamt:", noModel);

            // Qwen fragt keinen Moderator: die ganze Frage ist der einzige Suchbegriff, also ein Artikel
            string qwen = await AskAsync("Merz Bundeskanzler", "qwen2.5", "de");
            Assert.Contains(" - Bundeskanzler (Deutschland)", qwen);
            Assert.DoesNotContain(" - Friedrich Merz", qwen);
            Assert.Contains("--- Faktenprüfung (Deutsch) ---", qwen);
        }
    }
}
