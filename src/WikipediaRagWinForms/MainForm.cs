using System;
using System.Threading;
using System.Windows.Forms;
using WikipediaRagWinForms.Rag;
using WikipediaRagWinForms.Services;

namespace WikipediaRagWinForms
{
    public partial class MainForm : Form
    {
        private readonly OllamaClient _ollama = new OllamaClient();
        private readonly RagEngine _engine;
        private CancellationTokenSource? _cts;

        public MainForm()
        {
            InitializeComponent();
            // The list is DropDownList, so its Text stays empty until an item is selected; index 0
            // makes "de" the starting language.
            cmbLanguage.SelectedIndex = 0;
            _engine = new RagEngine(new WikipediaOnlineClient(), _ollama);
        }

        private async void btnAsk_Click(object sender, EventArgs e)
        {
            string question = txtQuestion.Text.Trim();
            if (question.Length == 0)
                return;

            string model = cmbModel.Text.Trim();
            // The model goes both to the client, which uses it for its requests, and to the engine
            // call below.
            _ollama.Model = model;
            txtAnswer.Clear();
            btnAsk.Enabled = false;
            btnCancel.Enabled = true;
            // A new source for each question. The Ask button is disabled until the finally block,
            // so only one source exists at a time.
            _cts = new CancellationTokenSource();

            try
            {
                await _engine.AskStreamAsync(question, model, cmbLanguage.Text, AppendChunk, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                AppendChunk("\r\n\r\n--- Abgebrochen ---\r\n");
            }
            catch (Exception ex)
            {
                AppendChunk("\r\n\r\n--- Fehler: " + ex.Message + " ---\r\n");
            }
            finally
            {
                // Set to null so a Cancel click after the question has ended does nothing.
                _cts.Dispose();
                _cts = null;
                btnAsk.Enabled = true;
                btnCancel.Enabled = false;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            _cts?.Cancel();
        }

        // Teile können außerhalb des UI-Threads ankommen
        private void AppendChunk(string chunk)
        {
            if (InvokeRequired)
            {
                // Invoke waits until the UI thread has appended the text, so chunks appear in the
                // order they arrive.
                Invoke(new Action<string>(AppendChunk), chunk);
                return;
            }

            txtAnswer.AppendText(chunk);
        }
    }
}
