/*
 * Runs a live call-assistant window. It first checks the signed-in account against an account
 * endpoint and enables capture only after that check succeeds. During capture, microphone audio
 * and speaker loopback audio each stream to their own Deepgram live-transcription socket, and both
 * sides' results merge into one timestamp-ordered conversation. A background loop periodically
 * sends the final transcript and a running summary to a chat gateway, then fills the contact
 * fields and suggestion box from the JSON it returns. Other background tasks count the token
 * balance down, offer an hourly chance to stop, and open and close a server-side capture session,
 * all ended through one shared cancellation source.
 */
using Deepgram;
using Deepgram.Clients.Interfaces.v2;
using Deepgram.Microphone;                    // Microphone class
using Deepgram.Models.Listen.v2.WebSocket;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrilaVex
{
    public partial class MainWindow : Window
    {

        private class Utterance
        {
            /// <summary>
            /// Set when the utterance is created and refreshed on every interim update, so the
            /// merged view orders an utterance by its most recent change.
            /// </summary>
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// Once true, the next result from the same side starts a new utterance instead of
            /// rewriting this one.
            /// </summary>
            public bool IsFinal { get; set; }
            public string Text { get; set; } = string.Empty;
            /// <summary>
            /// Speaker label placed before the text when rendering and when building the prompt.
            /// </summary>
            public string Prefix { get; set; } = string.Empty;
        }

        const string DEEPGRAM_MODEL = "nova-3";
        const string CHATGPT_MODEL = "gpt-5.4-mini";
        /// <summary>
        /// The loop waits the remainder of this interval after each request, so slow requests
        /// shorten the wait rather than add to it.
        /// </summary>
        const int MIN_MS_BETWEEN_CHATGPT_REQUESTS = 6000;     // rate limit
        const int INPUT_TOKEN_HARD_LIMIT = 400;
        /// <summary>
        /// Sent as max_tokens in each gateway request body.
        /// </summary>
        const int OUTPUT_TOKEN_HARD_LIMIT = 110;
        const int AUTOSTOPCAPTURE_WARNING_DIALOG_SECONDS = 60 * 60;   // 1 hour
        /// <summary>
        /// 4500 seconds in total; the auto-stop warning appears after 3600, leaving a 900-second
        /// countdown in the dialog.
        /// </summary>
        const int AUTOSTOPCAPTURE_SECONDS = 1 * 60 * 60 + 15 * 60;    // 1 hour + 15 minutes

        private WaveInEvent? _waveIn;
        private WaveFileWriter? _writer;

        // Separate Deepgram WS clients for mic and speaker channels
        private IListenWebSocketClient? micClient;
        /// <summary>
        /// Receives only the resampled loopback audio, so its results are labelled as the customer
        /// side.
        /// </summary>
        private IListenWebSocketClient? spkClient;

        // Separate microphone sender and WASAPI loopback capture objects
        private Microphone? micStream;
        /// <summary>
        /// Created by computerAudioStart; its DataAvailable handler feeds spkClient.
        /// </summary>
        private WasapiLoopbackCapture? loopback;

        // cancel background tasks
        private CancellationTokenSource? _cts;

        // input/output token counts per session
        private int cumulativeInputTokens = 0;
        /// <summary>
        /// Summed from the usage object of every chat answer; reset when capture starts and when it
        /// stops.
        /// </summary>
        private int cumulativeOutputTokens = 0;
        private int chatRequestCount = 0;
        private int maxInputTokens = 0;
        /// <summary>
        /// Largest single-request counts seen in the current capture.
        /// </summary>
        private int maxOutputTokens = 0;

        // shared HTTP client
        private static readonly HttpClient _httpClient = new();
        /// <summary>
        /// Sent with the "Token" scheme on every request this window makes; null after logout or an
        /// expired session.
        /// </summary>
        private string? _authToken;
        private bool _captureRunning;
        /// <summary>
        /// Balance in seconds: the display divides by 3600 for hours and the ticker subtracts
        /// elapsed seconds. Null means unknown, which lets capture start and skips the countdown.
        /// </summary>
        private double? _tokenBalance;
        private DateTime? _captureStartTime;
        /// <summary>
        /// A cloned element, so it outlives the JsonDocument it was parsed from.
        /// </summary>
        private JsonElement? myUserInfo;
        /// <summary>
        /// Set by StartCaptureSessionAsync; EndCaptureSessionAsync clears it before using it, so
        /// each session is closed at most once.
        /// </summary>
        private string? _captureSessionUuid;
        /// <summary>
        /// Kept in a field so Closing can unsubscribe the same delegate from the application-wide
        /// event.
        /// </summary>
        private System.Windows.Threading.DispatcherUnhandledExceptionEventHandler? DispatcherUnhandledExceptionHandler;

        public MainWindow(string? authToken = null)
        {
            _authToken = authToken;
            InitializeComponent();
            // Stays disabled until ValidateSessionAsync succeeds; a failed validation leaves it
            // disabled.
            CaptureButton.IsEnabled = false;
            ConversationClearButton.Click += ConversationClearButton_Click;
            ContactInfoClearButton.Click += ContactInfoClearButton_Click;
            Loaded += async (s, e) => { await ValidateSessionAsync(); };
            // e.Handled is not set here, so the unhandled exception still goes through normal
            // processing after the session close is started.
            DispatcherUnhandledExceptionHandler = (s, e) => { _ = EndCaptureSessionAsync(); };
            Application.Current.DispatcherUnhandledException += DispatcherUnhandledExceptionHandler;
            Closing += (s, e) =>
            {
                // Unsubscribing is needed because the event belongs to the application and would
                // otherwise keep calling this closed window's handler.
                Application.Current.DispatcherUnhandledException -= DispatcherUnhandledExceptionHandler;
                _ = EndCaptureSessionAsync();
            };
        }

        /// <summary>
        /// Fetches the account record and stores it, then updates the user display and runs the
        /// minimum-version check. Capture is enabled only when all of these complete without an
        /// exception. A 401 sends the user through login again and replaces this window. Any other
        /// error shows a message and leaves capture disabled.
        /// </summary>
        private async Task ValidateSessionAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "https://accounts.salesdesk.example/me");
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", _authToken);
                var response = await _httpClient.SendAsync(request);
                // The stored token is cleared first so a restart does not reuse the rejected
                // token.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    LoginWindow.ClearStoredToken();
                    _authToken = null;
                    Hide();
                    MessageBox.Show("Session has expired, please login again.", "Session Expired",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    var login = new LoginWindow();
                    var result = login.ShowDialog();
                    if (result == true && login.AuthToken != null)
                    {
                        _authToken = login.AuthToken;
                        // A new window is created with the new token instead of reusing this one,
                        // so its constructor and Loaded validation run again.
                        new MainWindow(_authToken).Show();
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }
                    // Runs on both branches; after Shutdown it simply closes this hidden window.
                    Close();
                    return;
                }
                // Any non-401 failure status throws here and lands in the catch below.
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(content);
                myUserInfo = doc.RootElement.Clone();
                UpdateCurrentUserDisplay();
                await CheckMinimumVersionAsync();
                CaptureButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load your account: " + ex.Message + "\n\nCheck your connection and restart the app.",
                    "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Blocks capture only when the balance is known and at or below zero; an unknown balance
        /// lets capture start.
        /// </summary>
        private bool CheckTokenBalanceAndWarn()
        {
            if (_tokenBalance.HasValue && _tokenBalance.Value <= 0)
            {
                ShowTokenBalanceEmptyDialog();
                return false;
            }
            return true;
        }

        private void ShowTokenBalanceEmptyDialog()
        {
            var result = MessageBox.Show(
                "Your token balance has run out and you need to refill.\n\nClick Yes to open the portal in your browser.",
                "Token Balance Empty", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://accounts.salesdesk.example/portal") { UseShellExecute = true });
        }

        /// <summary>
        /// The balance is in seconds, so 5400 shows as 1.5 hours and 100 as 0.03 hours after
        /// rounding to two places. The update is queued through the dispatcher, so this can be
        /// called from any thread.
        /// </summary>
        private void UpdateTokenBalanceDisplay()
        {
            if (_tokenBalance.HasValue)
                Dispatcher.BeginInvoke(() => TokenBalanceTextBlock.Text = $"Token Balance: {Math.Round(_tokenBalance.Value / 3600.0, 2)} hours");
        }

        /// <summary>
        /// Missing keys leave the previous username on screen and the previous balance in
        /// _tokenBalance.
        /// </summary>
        private void UpdateCurrentUserDisplay()
        {
            if (!myUserInfo.HasValue)
                return;

            string? username = myUserInfo.Value.TryGetProperty("username", out var u)
                ? u.GetString()
                : null;

            if (myUserInfo.Value.TryGetProperty("token_balance", out var tb))
                _tokenBalance = tb.GetDouble();

            _ = Dispatcher.BeginInvoke(() =>
            {
                if (username != null)
                    CurrentUserTextBlock.Text = username;
            });
            UpdateTokenBalanceDisplay();
        }

        private Task CheckMinimumVersionAsync()
        {
            if (!myUserInfo.HasValue)
                return Task.CompletedTask;
            if (!myUserInfo.Value.TryGetProperty("minimum_version", out var minEl))
                return Task.CompletedTask;
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            if (!Version.TryParse(minEl.GetString(), out var minimumVersion))
                return Task.CompletedTask;
            if (currentVersion < minimumVersion)
            {
                CaptureButton.IsEnabled = false;
                MessageBox.Show(
                    "This version of CalteZo is outdated and must be updated to continue. The app will now close.",
                    "Update Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the account record before every start, so the balance check that follows uses
        /// a current value. A failed request or non-success status returns true and lets capture
        /// start with the previously loaded data. False is returned only when the running version
        /// is below the minimum, after the application shutdown has been requested.
        /// </summary>
        private async Task<bool> FetchAndCheckVersionAsync()
        {
            try
            {
                var meRequest = new HttpRequestMessage(HttpMethod.Get, "https://accounts.salesdesk.example/me");
                meRequest.Headers.Authorization = new AuthenticationHeaderValue("Token", _authToken);
                var meResponse = await _httpClient.SendAsync(meRequest);
                if (!meResponse.IsSuccessStatusCode)
                    return true;

                using var meDoc = JsonDocument.Parse(await meResponse.Content.ReadAsStringAsync());
                myUserInfo = meDoc.RootElement.Clone();
                UpdateCurrentUserDisplay();
            }
            catch { return true; }

            // Reaching this line means the record parsed and was stored in the try above.
            if (!myUserInfo!.Value.TryGetProperty("minimum_version", out var minVerEl))
                return true;
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            if (!Version.TryParse(minVerEl.GetString(), out var minimumVersion))
                return true;
            if (currentVersion < minimumVersion)
            {
                CaptureButton.IsEnabled = false;
                MessageBox.Show(
                    "This version of CalteZo is outdated and must be updated to continue. The app will now close.",
                    "Update Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The button's text acts as the capture state. "Stopping..." matches neither branch, so
        /// clicks during a stop are ignored.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                var content = btn.Content?.ToString();
                if (content == "Start Capture")
                {
                    if (await FetchAndCheckVersionAsync())
                        StartCapture(sender);
                }
                else if (content == "Stop Capture")
                {
                    StopCapture(sender);
                }
            }
        }

        /// <summary>
        /// Sets up one capture: resets counters, creates the cancellation source, builds two
        /// Deepgram clients, and connects them. It then starts the microphone and loopback sources
        /// and launches the background tasks. The local functions close over the utterance lists
        /// and locks created here. Any exception undoes whatever had already started.
        /// </summary>
        async void StartCapture(object sender)
        {
            try
            {
                if (!CheckTokenBalanceAndWarn())
                    return;
                _cts = new CancellationTokenSource();
                // Captured by the local GPT loop, which has no other link to _cts.
                CancellationToken token = _cts.Token;
                cumulativeInputTokens = 0;
                cumulativeOutputTokens = 0;
                chatRequestCount = 0;
                maxInputTokens = 0;
                maxOutputTokens = 0;
                _captureStartTime = DateTime.UtcNow;
                _captureRunning = true;

                // Button text is Start Capture
                // turn it into Stop Capture while we're doing a capture...
                if (sender is Button btn)
                {
                    btn.Content = "Stop Capture";
                    btn.Background = System.Windows.Media.Brushes.Green;
                }

                // text already in the conversation box is kept in front of the new transcript
                string priorText = ConversationTextBlock.Text;

                // utterances of each side, rendered together ordered by timestamp
                List<Utterance> micUtterances = [];
                // Each side keeps at most one non-final utterance, and only as its last item,
                // because results either rewrite that item or append a new one.
                List<Utterance> spkUtterances = [];
                // Each result handler takes only its own lock; readers of both lists take micLock
                // before spkLock.
                object micLock = new();
                object spkLock = new();

                // Both sockets use this schema. The 16 kHz, 16-bit mono linear PCM matches the
                // format the loopback audio is resampled to. Interim results are what drive the
                // rewrite-the-last-utterance logic below.
                LiveSchema liveSchema = new LiveSchema
                {
                    Model = DEEPGRAM_MODEL,
                    Language = "en-US",
                    SmartFormat = true,
                    FillerWords = true,
                    Punctuate = true,
                    InterimResults = true,
                    Diarize = true,
                    MultiChannel = false,
                    Channels = 1,
                    Encoding = "linear16",
                    SampleRate = 16000
                };

                {
                    micClient = ClientFactory.CreateListenWebSocketV2Client();
                    micClient.Subscribe(new EventHandler<Deepgram.Models.Listen.v2.WebSocket.OpenResponse>((sender, e) =>
                    {
                        System.Console.WriteLine($"mic ----> {e.Type} received");
                    }));
                    micClient.Subscribe(new EventHandler<Deepgram.Models.Listen.v2.WebSocket.ResultResponse>((sender, e) =>
                    {
                        try
                        {
                            System.Console.WriteLine($"mic ----> {e.Type} received");
                            // Only the first alternative is used. Blank transcripts return early,
                            // so they neither add empty lines nor wipe an interim text.
                            var txt = e.Channel.Alternatives[0].Transcript ?? string.Empty;
                            if (txt.Trim() == string.Empty)
                                return;
                            // Convert.ToBoolean turns a missing flag into false, so such a result
                            // counts as interim.
                            bool fin = Convert.ToBoolean(e.IsFinal);
                            lock (micLock)
                            {
                                // Example: interim "hi" is appended, interim "hi there" overwrites
                                // it, and final "hi there, Sam" overwrites it and marks it final.
                                // The next result then appends a new utterance.
                                if (micUtterances.Count > 0 && !micUtterances.Last().IsFinal)   // interim result?
                                {
                                    micUtterances.Last().Text = txt;
                                    micUtterances.Last().Timestamp = DateTime.UtcNow;
                                    micUtterances.Last().IsFinal = fin;
                                }
                                else
                                    micUtterances.Add(new Utterance
                                    {
                                        Timestamp = DateTime.UtcNow,
                                        Text = txt,
                                        IsFinal = fin,
                                        Prefix = "Salesperson: "
                                    });
                            }
                            // Called after every accepted result, so the box shows interim text as
                            // it changes.
                            RenderTextBox();
                        }
                        catch (Exception err)
                        {
                            System.Console.WriteLine("mic result handler error: " + err.Message);
                        }
                    }));
                }

                {
                    // Mirrors the microphone client, but uses spkLock and labels utterances as the
                    // customer.
                    spkClient = ClientFactory.CreateListenWebSocketV2Client();
                    spkClient.Subscribe(new EventHandler<Deepgram.Models.Listen.v2.WebSocket.OpenResponse>((sender, e) =>
                    {
                        System.Console.WriteLine($"spk ----> {e.Type} received");
                    }));
                    spkClient.Subscribe(new EventHandler<Deepgram.Models.Listen.v2.WebSocket.ResultResponse>((sender, e) =>
                    {
                        try
                        {
                            System.Console.WriteLine($"spk ----> {e.Type} received");
                            var txt = e.Channel.Alternatives[0].Transcript ?? string.Empty;
                            if (txt.Trim() == string.Empty)
                                return;
                            bool fin = Convert.ToBoolean(e.IsFinal);
                            lock (spkLock)
                            {
                                if (spkUtterances.Count > 0 && !spkUtterances.Last().IsFinal)   // interim result?
                                {
                                    spkUtterances.Last().Text = txt;
                                    spkUtterances.Last().Timestamp = DateTime.UtcNow;
                                    spkUtterances.Last().IsFinal = fin;
                                }
                                else
                                    spkUtterances.Add(new Utterance
                                    {
                                        Timestamp = DateTime.UtcNow,
                                        Text = txt,
                                        IsFinal = fin,
                                        Prefix = "Customer: "
                                    });
                            }
                            RenderTextBox();
                        }
                        catch (Exception err)
                        {
                            System.Console.WriteLine("spk result handler error: " + err.Message);
                        }
                    }));
                }

                // Initialized here and terminated by StopCapture or by the failure path below.
                Deepgram.Library.Initialize();
                Deepgram.Microphone.Library.Initialize();

                // The connections are made one after the other; a failure throws to the outer
                // catch, which stops anything already started.
                await micClient.Connect(liveSchema);
                await spkClient.Connect(liveSchema);

                // microphone audio goes straight to the mic client
                micStream = new Microphone(micClient.Send);
                // The Microphone instance delivers its captured audio through micClient.Send.
                micStream.Start();

                // computer audio
                computerAudioStart();

                // Not awaited. The ticker and auto-stop timer end through the cancellation token,
                // and the GPT loop through the token captured above.
                _ = RunGptLoopAsync();
                _ = RunTokenBalanceTickerAsync(_cts.Token);
                _ = RunAutoStopTimerAsync(_cts.Token);
                _ = StartCaptureSessionAsync();

                // Rebuilds the whole conversation on every call from priorText plus both lists
                // sorted by timestamp. Non-final utterances get no trailing newline, so a
                // following utterance continues on the same line until the first becomes final.
                // Because the box is rewritten each time, anything else put into it during capture
                // is replaced on the next render.
                void RenderTextBox()
                {
                    List<Utterance> allUtt;
                    lock (micLock)
                        lock (spkLock)
                            allUtt = micUtterances.Concat(spkUtterances).OrderBy(u => u.Timestamp).ToList();
                    System.Text.StringBuilder sb = new();
                    foreach (var u in allUtt)
                    {
                        sb.Append(u.Prefix);
                        sb.Append(u.Text);
                        if (u.IsFinal) sb.Append('\n');
                    }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ConversationTextBlock.Text = priorText + sb.ToString();
                        ConversationTextBlock.ScrollToEnd();
                    }));
                }

                // Repeats until cancellation. Each round takes the newly added final text and
                // sends it with the current summary. It then applies the returned summary,
                // truncation count, contact fields and suggestion, and waits out the rest of the
                // rate-limit interval.
                async Task RunGptLoopAsync()
                {
                    // Transcript text not yet folded into the summary; it grows by each new delta
                    // and shrinks when the model reports lines to drop.
                    string cumulative_all_ConversationText = string.Empty;
                    string cumulative_all_ConversationSummary = string.Empty;
                    // Number of characters of convAll already copied into the cumulative text.
                    int length = 0;

                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            DateTime lastChatTime = DateTime.UtcNow;
                            // final utterances only: the box also shows interim text, which is rewritten, and can be cleared
                            string convAll;
                            lock (micLock)
                                lock (spkLock)
                                    convAll = priorText + string.Concat(micUtterances.Concat(spkUtterances).Where(u => u.IsFinal).OrderBy(u => u.Timestamp).Select(u => u.Prefix + u.Text + "\n"));
                            // Only the tail beyond the previous length is taken. For example, with
                            // length 120 and a convAll of 150 characters, the last 30 characters
                            // are appended and length becomes 150.
                            if (convAll.Length > length)
                            {
                                string delta = convAll.Substring(length);
                                cumulative_all_ConversationText += delta;
                                length = convAll.Length;
                            }

                            // Defines the reply shape parsed below: summary,
                            // numberOfLinesToTruncateFromFrontOfTranscript, suggestion, and
                            // contact_info holding only the keys that were mentioned.
                            string instructions = "Return ONLY a raw JSON object with no other text, explanations, or markdown. Produce your answer according to the data and instructions in the following JSON object: " +
                                    "{\"fieldsToReturnInJsonObject\": [\"summary\", \"numberOfLinesToTruncateFromFrontOfTranscript\", \"suggestion\", \"contact_info\"], " +
                                    " \"instructions Regarding Fields To Return In Your Answer\": {" +
                                            "\"summary\": \"extremely concise summary (max 30 words), as concise as absolutely possible of the sales call comprised of startOfCallTranscriptionSummary appended before recentLinesOfCallTranscript; do not include actual contact info; do not include unnecessary words even if grammar is improper\"," +
                                            "\"numberOfLinesToTruncateFromFrontOfTranscript\": \"how many lines can be safely taken out of the front of recentLinesOfCallTranscript that have been accounted for in the summary. do not chop off incomplete sentences/information. do not truncate lines containing contact info fields you haven't provided in fully and fully-formatted yet.\", " +
                                            "\"suggestion\":\"what the salesperson should do next while talking to the customer (max 8 words)\", " +
                                            "\"contact_info\": \"a json object containing the following keys. Only include the key if the item has been mentioned recently (do not make it blank- just don't include). Make sure contact info is of customer not the seller. Make sure you give the full contact field and don't chop parts off, eg if 10 digits given for phone number then don't give me 8. Keys: name, address1, address2, city, state, zipcode, phone, email." +
                                        "}}";

                            // The summary and recent lines are placed inside a JSON-like string by
                            // interpolation.
                            string prompt = $"{{\"startOfCallTranscriptSummary\": \"{cumulative_all_ConversationSummary}\", \"recentLinesOfCallTranscript\": \"{cumulative_all_ConversationText}\"}}";
#pragma warning disable
                            // The body carries the model, the instructions, the prompt, and the
                            // output-token cap.
                            var openAiReqJson = JsonSerializer.Serialize(new { model = CHATGPT_MODEL, instructions, prompt, max_tokens = OUTPUT_TOKEN_HARD_LIMIT });
#pragma warning restore
                            var openAiHttpReq = new HttpRequestMessage(HttpMethod.Post, "https://accounts.salesdesk.example/ai-apis/chatgpt")
                            {
                                Content = new StringContent(openAiReqJson, Encoding.UTF8, "application/json")
                            };
                            openAiHttpReq.Headers.Authorization = new AuthenticationHeaderValue("Token", _authToken);
                            // The capture token also cancels a request in flight; the resulting
                            // TaskCanceledException is caught below.
                            var openAiResp = await _httpClient.SendAsync(openAiHttpReq, token);
                            // A non-success status throws into the general catch, which reports it
                            // and waits a full interval.
                            openAiResp.EnsureSuccessStatusCode();
                            string openAiContent = await openAiResp.Content.ReadAsStringAsync();
                            chatRequestCount++;

                            using (var openAiDoc = JsonDocument.Parse(openAiContent))
                            {
                                var openAiRoot = openAiDoc.RootElement;

                                // Track token usage from the usage object returned by the gateway
                                int inputTokens  = openAiRoot.TryGetProperty("usage", out var usage) &&
                                                   usage.TryGetProperty("prompt_tokens",     out var pt) ? pt.GetInt32() : 0;
                                int outputTokens = openAiRoot.TryGetProperty("usage", out var usage2) &&
                                                   usage2.TryGetProperty("completion_tokens", out var ct) ? ct.GetInt32() : 0;
                                // A reply without a usage object counts as zero tokens for that
                                // request.
                                cumulativeInputTokens  += inputTokens;
                                cumulativeOutputTokens += outputTokens;
                                maxInputTokens  = Math.Max(maxInputTokens,  inputTokens);
                                maxOutputTokens = Math.Max(maxOutputTokens, outputTokens);

                                // Parse the nested content string as JSON
                                var choices = openAiRoot.GetProperty("choices");
                                // The first choice's message content is itself JSON text and is
                                // parsed a second time. Content that is not JSON throws into the
                                // error path.
                                var contentElement = choices[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
                                using var gptDoc = JsonDocument.Parse(contentElement);
                                var root = gptDoc.RootElement;

                                // Null means the field was absent from the reply, and the matching
                                // box is left unchanged.
                                string? name = null, address1 = null, address2 = null, city = null, state = null, zip = null, phone = null, email = null;
                                if (root.TryGetProperty("contact_info", out var contactInfo))
                                {
                                    name = contactInfo.TryGetProperty("name", out var n) ? n.GetString() : null;
                                    address1 = contactInfo.TryGetProperty("address1", out var a1) ? a1.GetString() : null;
                                    address2 = contactInfo.TryGetProperty("address2", out var a2) ? a2.GetString() : null;
                                    city = contactInfo.TryGetProperty("city", out var c) ? c.GetString() : null;
                                    state = contactInfo.TryGetProperty("state", out var s) ? s.GetString() : null;
                                    zip = contactInfo.TryGetProperty("zipcode", out var z) ? z.GetString() : null;
                                    phone = contactInfo.TryGetProperty("phone", out var p) ? p.GetString() : null;
                                    email = contactInfo.TryGetProperty("email", out var e) ? e.GetString() : null;
                                }
                                string? summary = root.TryGetProperty("summary", out var s1) ? s1.GetString() : null;
                                string? suggestion = root.TryGetProperty("suggestion", out var s2) ? s2.GetString() : null;
                                // Only an integer JSON number is accepted; a count given as a
                                // string is ignored.
                                int? numLinesToTrunc = root.TryGetProperty("numberOfLinesToTruncateFromFrontOfTranscript", out var n1) && n1.ValueKind == JsonValueKind.Number && n1.TryGetInt32(out var lines) ? lines : null;

                                // The summary replaces the previous one rather than adding to it,
                                // and is sent back next round as the start-of-call summary.
                                if (summary != null)
                                    cumulative_all_ConversationSummary = summary;
                                // Split on newlines, text ending with "\n" yields a trailing empty
                                // piece. So "a\nb\nc\n" gives 4 pieces, and a count of 2 leaves
                                // "c\n". A count equal to or above the piece count removes
                                // nothing.
                                if (numLinesToTrunc != null && numLinesToTrunc > 0)
                                {
                                    string[] cumLines = cumulative_all_ConversationText.Split('\n');
                                    if (numLinesToTrunc < cumLines.Length)
                                    {
                                        cumulative_all_ConversationText = string.Join<string>('\n', cumLines.Skip((int) numLinesToTrunc));
                                    }
                                }

                                // Awaited, so the fields are updated before the rate-limit wait
                                // starts.
                                await Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (name != null) NameTextBox.Text = name;
                                    if (address1 != null) Address1TextBox.Text = address1;
                                    if (address2 != null) Address2TextBox.Text = address2;
                                    if (city != null) CityTextBox.Text = city;
                                    if (state != null) StateTextBox.Text = state;
                                    if (zip != null) ZipTextBox.Text = zip;
                                    if (phone != null) PhoneTextBox.Text = phone;
                                    if (email != null) EmailTextBox.Text = email;
                                    if (suggestion != null) SuggestionTextBox.Text = suggestion;
                                }));

                                // Measured from the start of the round. If the request and update
                                // took 1500 ms, the wait is 4500 ms; if they took over 6000 ms,
                                // there is no wait.
                                double gptMs = (DateTime.UtcNow - lastChatTime).TotalMilliseconds;
                                await Task.Delay(Math.Max(0, MIN_MS_BETWEEN_CHATGPT_REQUESTS - (int)gptMs), token);
                            }
                        }
                        catch (TaskCanceledException) { }
                        catch (Exception ex)
                        {
                            // a failed request or answer is reported, and the loop goes on after the usual wait
                            Console.WriteLine("AI request error: " + ex.Message);
                            _ = Dispatcher.BeginInvoke(new Action(() =>
                            {
                                ConversationTextBlock.AppendText("AI request error: " + ex.Message + "\n");
                                ConversationTextBlock.ScrollToEnd();
                            }));
                            // A cancel during this wait throws out of the catch block and ends the
                            // loop without reaching the while check.
                            await Task.Delay(MIN_MS_BETWEEN_CHATGPT_REQUESTS, token);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the failure and undoes a partial start. The null-conditional calls skip
                // parts that were never created.
                await Dispatcher.InvokeAsync(() =>
                {
                    ConversationTextBlock.AppendText("Exception: " + ex.Message + "\n");
                    ConversationTextBlock.ScrollToEnd();
                });
                if (sender is Button b)
                    b.Content = "Start Capture";
                _captureRunning = false;
                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                    _cts = null;
                }
                // stop whatever had started before the failure
                micStream?.Stop();
                loopback?.StopRecording();
                loopback?.Dispose();
                if (micClient != null) await micClient.Stop();
                if (spkClient != null) await spkClient.Stop();
                Deepgram.Microphone.Library.Terminate();
                Deepgram.Library.Terminate();
            }
        }

        /// <summary>
        /// Counts the balance down in seconds of wall time while capture runs. Each wake subtracts
        /// the real elapsed time, not the requested delay. When the balance reaches zero, capture
        /// stops and the refill dialog is shown once.
        /// </summary>
        private async Task RunTokenBalanceTickerAsync(CancellationToken token)
        {
            try
            {
                DateTime lastTick = DateTime.UtcNow;
                while (!token.IsCancellationRequested)
                {
                    // Wake every five seconds, or sooner if the balance is about to be exhausted
                    int delayMs = _tokenBalance.HasValue
                        ? (int)Math.Min(5000, Math.Max(1, _tokenBalance.Value * 1000.0))
                        : 5000;
                    await Task.Delay(delayMs, token);
                    DateTime now = DateTime.UtcNow;
                    double elapsed = (now - lastTick).TotalSeconds;
                    lastTick = now;
                    if (_tokenBalance.HasValue)
                    {
                        _tokenBalance -= elapsed;
                        UpdateTokenBalanceDisplay();
                        if (_tokenBalance.Value <= 0)
                        {
                            await Dispatcher.InvokeAsync(() => StopCapture(CaptureButton));
                            await Dispatcher.InvokeAsync(ShowTokenBalanceEmptyDialog);
                            return;
                        }
                    }
                }
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// After each full warning interval, shows a dialog with the remaining countdown. Capture
        /// continues for another interval only when the dialog reports KeptGoing; otherwise capture
        /// is stopped.
        /// </summary>
        private async Task RunAutoStopTimerAsync(CancellationToken token)
        {
            try
            {
                int dialogCountdownSeconds = AUTOSTOPCAPTURE_SECONDS - AUTOSTOPCAPTURE_WARNING_DIALOG_SECONDS;
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(AUTOSTOPCAPTURE_WARNING_DIALOG_SECONDS), token);
                    // Checked again after the wait and after the dialog, so a capture stopped in
                    // the meantime does not get a dialog or a second stop.
                    if (token.IsCancellationRequested) return;

                    bool keepGoing = await Dispatcher.InvokeAsync(() =>
                    {
                        var dialog = new AutoStopWarningDialog(dialogCountdownSeconds) { Owner = this };
                        dialog.ShowDialog();
                        return dialog.KeptGoing;
                    });

                    if (token.IsCancellationRequested) return;

                    if (!keepGoing)
                    {
                        await Dispatcher.InvokeAsync(() => StopCapture(CaptureButton));
                        return;
                    }
                }
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Opens a server-side session for this capture. Any failure is swallowed and leaves the
        /// UUID null, which makes EndCaptureSessionAsync do nothing.
        /// </summary>
        private async Task StartCaptureSessionAsync()
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post,
                    "https://accounts.salesdesk.example/ai-apis/capture-sessions");
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", _authToken);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("uuid", out var uuidElement))
                        _captureSessionUuid = uuidElement.GetString();
                }
            }
            catch { }
        }

        private async Task EndCaptureSessionAsync()
        {
            // The field is cleared before the request, so overlapping calls from Stop, Closing and
            // the unhandled-exception handler send at most one close per session.
            string? uuid = _captureSessionUuid;
            _captureSessionUuid = null;
            if (uuid == null) return;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Patch,
                    $"https://accounts.salesdesk.example/ai-apis/capture-sessions/{uuid}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Token", _authToken);
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                await _httpClient.SendAsync(request);
            }
            catch { }
        }

        /// <summary>
        /// Stops the audio sources before closing the sockets, then ends the server session,
        /// terminates both libraries, and cancels the background tasks. The button is disabled and
        /// shows "Stopping..." while the awaits run.
        /// </summary>
        private async void StopCapture(object sender)
        {
            if (sender is Button btn2)
            {
                btn2.Content = "Stopping...";
                btn2.IsEnabled = false;
            }
            _captureRunning = false;
            micStream.Stop();
            loopback.StopRecording();
            loopback.Dispose();
            await micClient.Stop();
            await spkClient.Stop();
            // Not awaited, so stopping does not wait for the server response.
            _ = EndCaptureSessionAsync();
            Deepgram.Microphone.Library.Terminate();
            Deepgram.Library.Terminate();
            // Cancelling here ends the GPT loop, the balance ticker and the auto-stop timer of
            // this capture.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            cumulativeInputTokens = 0;
            cumulativeOutputTokens = 0;
            chatRequestCount = 0;
            maxInputTokens = 0;
            maxOutputTokens = 0;
            if (sender is Button btn)
            {
                btn.Content = "Start Capture";
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clears the conversation and resets every contact field to "unknown".
        /// </summary>
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ConversationTextBlock.Text = string.Empty;
            NameTextBox.Text = "unknown";
            Address1TextBox.Text = "unknown";
            Address2TextBox.Text = "unknown";
            CityTextBox.Text = "unknown";
            StateTextBox.Text = "unknown";
            ZipTextBox.Text = "unknown";
            PhoneTextBox.Text = "unknown";
            EmailTextBox.Text = "unknown";
        }

        /// <summary>
        /// During capture the next render rewrites the box from priorText and the utterance lists.
        /// </summary>
        private void ConversationClearButton_Click(object sender, RoutedEventArgs e)
        {
            ConversationTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// Resets every contact field to the "unknown" placeholder.
        /// </summary>
        private void ContactInfoClearButton_Click(object sender, RoutedEventArgs e)
        {
            NameTextBox.Text = "unknown";
            Address1TextBox.Text = "unknown";
            Address2TextBox.Text = "unknown";
            CityTextBox.Text = "unknown";
            StateTextBox.Text = "unknown";
            ZipTextBox.Text = "unknown";
            PhoneTextBox.Text = "unknown";
            EmailTextBox.Text = "unknown";
        }

        /// <summary>
        /// Asks for confirmation, stops any running capture, clears the stored token, and runs the
        /// login dialog. A new window opens on success; otherwise the application shuts down.
        /// </summary>
        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Are you sure you're ready to log out?", "Confirm Logout", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
                return;
            if (_captureRunning)
            {
                StopCapture(CaptureButton);
                // StopCapture is async void and cannot be awaited, so a fixed short pause gives it
                // time to run before the window is hidden.
                await Task.Delay(500);
            }
            LoginWindow.ClearStoredToken();
            _authToken = null;
            Hide();
            var loginWindow = new LoginWindow();
            var loginResult = loginWindow.ShowDialog();
            if (loginResult == true && loginWindow.AuthToken != null)
            {
                _authToken = loginWindow.AuthToken;
                new MainWindow(_authToken).Show();
            }
            else
            {
                Application.Current.Shutdown();
            }
            Close();
        }

        /// <summary>
        /// Each copy button puts the current text of its field, "unknown" included, on the
        /// clipboard.
        /// </summary>
        private void NameCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(NameTextBox.Text);
        private void Address1CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(Address1TextBox.Text);
        private void Address2CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(Address2TextBox.Text);
        private void CityCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(CityTextBox.Text);
        private void StateCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(StateTextBox.Text);
        private void ZipCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(ZipTextBox.Text);
        private void PhoneCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(PhoneTextBox.Text);
        private void EmailCopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(EmailTextBox.Text);

        /// <summary>
        /// Chooses an output device and starts loopback capture on it. Its DataAvailable handler
        /// forwards the audio to spkClient.
        /// </summary>
        private void computerAudioStart()
        {
            // Discover rows of desired audio capture device info
            var enumerator = new MMDeviceEnumerator();
            // DataFlow.All covers capture endpoints as well as render endpoints; the first active
            // one whose name contains "Speakers" is chosen.
            var devices = enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active);

            // Isolate desired audio capture device
            var targetDevice = devices.FirstOrDefault(d =>
                 d.FriendlyName.Contains("Speakers", StringComparison.OrdinalIgnoreCase));
            // Falls back to the default multimedia playback device when no name matches.
            if (targetDevice == null)
               targetDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            // set audio input & output
            loopback = new WasapiLoopbackCapture(targetDevice);

            var sampleRate = 48000;
            var bitsPerSample = 16;
            var channels = 1;

            // define what we're expecting for audio capture
            loopback.WaveFormat = new WaveFormat(sampleRate, bitsPerSample, channels);
            // The format is set before recording starts; each buffer is later resampled from this
            // 48 kHz format.
            loopback.DataAvailable += Loopback_DataAvailable;

            // setup audio capture
            loopback.StartRecording();
        }

        // audio capture begins

        void Loopback_DataAvailable(object? s, WaveInEventArgs a)
            {
            // Every error is reported in the console and the conversation box and is not rethrown,
            // so a bad buffer does not end the capture.
            try
                {
                // Only BytesRecorded bytes are wrapped, not the whole buffer.
                using var inputStream = new MemoryStream(a.Buffer, 0, a.BytesRecorded);
                using var rawSource = new RawSourceWaveStream(inputStream, loopback!.WaveFormat);
                // Matches the LiveSchema sample rate, bit depth and channel count.
                var targetFormat = new WaveFormat(16000, 16, 1);
#pragma warning disable
                // A new resampler is built for each callback and disposed at its end.
                using var resampler = new MediaFoundationResampler(rawSource, targetFormat);
                // 60 is the highest quality setting NAudio accepts for this resampler.
                resampler.ResamplerQuality = 60;
#pragma warning restore

                var buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = resampler.Read(buffer, 0, buffer.Length)) > 0)
                    {
                    // Each chunk gets its own array, because the next Read overwrites buffer.
                    var chunk = new byte[bytesRead];
                    Array.Copy(buffer, 0, chunk, 0, bytesRead);
                    try
                        {
                        // A send failure is reported for that chunk only, and the remaining chunks
                        // of the buffer are still sent.
                        spkClient!.Send(chunk, -1);
                        }
                    catch (Exception sendEx)
                        {
                        Console.WriteLine("Send error (spk): " + sendEx.Message);
                        Dispatcher.BeginInvoke(new Action(() =>
                            {
                            ConversationTextBlock.AppendText("Send error (spk): " + sendEx.Message + "\n");
                            ConversationTextBlock.ScrollToEnd();
                            }));
                        }
                    }
                }
            catch (Exception ex)
                {
                Console.WriteLine("Loopback capture error: " + ex.Message);
                Dispatcher.BeginInvoke(new Action(() =>
                    {
                    ConversationTextBlock.AppendText("Loopback capture error: " + ex.Message + "\n");
                    ConversationTextBlock.ScrollToEnd();
                    }));
                }
            }
    }
}
