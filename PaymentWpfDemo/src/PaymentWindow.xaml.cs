/*
 * Runs one kiosk payment in a single WPF window and then ends the whole process with an exit code:
 * 0 when the charge is paid, 1 on an error or a declined charge, and 2 on cancellation. The amount
 * and ids come from command-line arguments. The endpoints and keys come from param.json beside the
 * executable, which is loaded once the window has appeared. Choosing a method runs
 * StartPaymentAsync, which creates a session, polls it until the server returns a temp_id, sends
 * an HMAC-signed charge, writes a JSON receipt and PATCHes the session to its final state. One
 * CancellationTokenSource in _cts is shared by that flow, the countdown timer and the Back, Cancel
 * and Close buttons, so any of them stops the flow at its next await; every step is appended to a
 * log file through the static Log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace PaymentWpfDemo
{
    public partial class PaymentWindow : Window
    {
        /// <summary>
        /// Amount in whole currency units exactly as parsed; each request multiplies it by 100 and
        /// rounds before sending, while the receipt file stores it unchanged.
        /// </summary>
        private readonly decimal _sum;
        private readonly string _orderId;
        private readonly string _paymentId;
        /// <summary>
        /// Stays null until PaymentWindow_Loaded has loaded and checked param.json;
        /// StartPaymentAsync refuses to start a payment while it is null.
        /// </summary>
        private PluginConfig _config;
        /// <summary>
        /// Shared cancellation signal for the current payment flow. StartPaymentAsync replaces it
        /// on each start, and the countdown, Back, Cancel, Close and the Complete methods all
        /// cancel it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds "palm" or "face" as passed by the click handlers. The request builders treat any
        /// value other than "face" as palm when choosing URL prefixes, charge type and video.
        /// </summary>
        private string _paymentMethod;
        private string _tempId;
        /// <summary>
        /// Seconds shown and enforced by the on-screen countdown. Session polling and the charge
        /// loop each keep their own 90-second deadline, so whichever runs out first ends the flow.
        /// </summary>
        private const int PaymentCountdownSeconds = 90;
        private DispatcherTimer _paymentCountdownTimer;
        /// <summary>
        /// Absolute UTC deadline. Each tick recomputes the remaining time from it, so late or
        /// skipped timer ticks never make the display drift.
        /// </summary>
        private DateTime _paymentCountdownDeadlineUtc;
        /// <summary>
        /// -1 never equals a real display value, so the first tick after a start or stop always
        /// redraws the number and writes a log line.
        /// </summary>
        private int _lastDisplayedCountdownSeconds = -1;

        /// <summary>
        /// Sent as merchant_id when a session is created, and printed in the session log.
        /// </summary>
        private const string SessionMerchantId = "00000000-0000-0000-0000-000000000202";
        /// <summary>
        /// Static lock so that Log calls from any thread of this process write whole entries one at
        /// a time.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Filled from param.json by Newtonsoft, which matches JSON keys to these property names.
        /// BaseUrl serves the session endpoints, BaseUrlzoomrad the charge endpoint, ApiKey and
        /// SecretKey the signed charge headers, and AuthToken the Authorization header of session
        /// calls.
        /// </summary>
        private class PluginConfig
        {
            public string BaseUrlzoomrad { get; set; }
            public string BaseUrl { get; set; }
            public string ApiKey { get; set; }
            public string SecretKey { get; set; }
            public string MerchantId { get; set; }
            public string TerminalId { get; set; }
            public string PaymentType { get; set; }
            public string AuthToken { get; set; }
        }

        /// <summary>
        /// Used when the window is created without arguments: it reads --amount, --orderId and
        /// --paymentId from the process command line. A missing or unparseable amount throws before
        /// any UI is built, while missing ids simply stay null.
        /// </summary>
        public PaymentWindow()
            : this(ParseAmount(GetArgument("amount")), GetArgument("orderId"), GetArgument("paymentId"))
        {
        }

        /// <summary>
        /// Builds the UI, wires the timer and media events, stores the order data and shows the
        /// amount. Loading the configuration waits for the Loaded event.
        /// </summary>
        public PaymentWindow(decimal sum, string orderId, string paymentId)
        {
            InitializeComponent();
            // MediaOpened is wired here in code rather than in the markup; these handlers start
            // playback, because both players use Manual loaded behaviour.
            HomepageVideo.MediaOpened += HomepageVideo_MediaOpened;
            PaymentVideo.MediaOpened += PaymentVideo_MediaOpened;

            // Created here so that StartPaymentCountdown always finds a timer. A 200 ms interval
            // keeps the shown seconds at most 0.2 s behind the real deadline.
            _paymentCountdownTimer = new DispatcherTimer();
            _paymentCountdownTimer.Interval = TimeSpan.FromMilliseconds(200);
            _paymentCountdownTimer.Tick += PaymentCountdownTimer_Tick;

            _sum = sum;
            _orderId = orderId;
            _paymentId = paymentId;

            Log("APPLICATION WINDOW INITIALIZED");
            Log("ARGUMENT amount   = " + _sum.ToString("N2"));
            Log("ARGUMENT orderId  = " + _orderId);
            Log("ARGUMENT paymentId= " + _paymentId);

            // N0 drops decimals and uses the current culture's group separator, so 15000 shows as
            // "15,000 UZS" under an en-US culture.
            AmountText.Text = _sum.ToString("N0") + " UZS";

            // Configuration is loaded after the window appears, so a failure there can still write
            // its message and shut down through CompleteError.
            Loaded += PaymentWindow_Loaded;
            Closed += PaymentWindow_Closed;
        }

        /// <summary>
        /// Returns the value of the first argument that starts with --name=, compared without
        /// regard to case, with surrounding double quotes trimmed. For example, --amount="15000"
        /// gives 15000. Returns null when no argument matches.
        /// </summary>
        private static string GetArgument(string name)
        {
            string prefix = "--" + name + "=";
            string[] args = Environment.GetCommandLineArgs();
            foreach (string arg in args)
            {
                if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(prefix.Length).Trim('"');
                }
            }
            return null;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50. A
        /// blank or unparseable value throws, which makes the parameterless constructor fail.
        /// </summary>
        private static decimal ParseAmount(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new Exception("--amount argument berilmagan.");
            }

            decimal amount;
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out amount))
            {
                return amount;
            }

            throw new Exception("Amount noto'g'ri: " + value);
        }

        /// <summary>
        /// Loads param.json once. On success it shows the method prompt; on any failure it logs the
        /// exception and ends the process with exit code 1.
        /// </summary>
        private void PaymentWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Log("WINDOW LOADED EVENT");
            try
            {
                _config = LoadConfig();
                StatusText.Text = "To‘lov usulini tanlang";
                StatusHint.Text = "PalmPay yoki FacePay usulini tanlang.";
            }
            catch (Exception ex)
            {
                Log("CONFIGURATION LOAD ERROR: " + ex.ToString(), true);
                CompleteError("Konfiguratsiya yuklanmadi: " + ex.Message);
            }
        }

        /// <summary>
        /// Cleans up however the window closes: it stops the countdown, cancels and disposes the
        /// token source, and releases both video sources. Exceptions are ignored so that closing
        /// always completes.
        /// </summary>
        private void PaymentWindow_Closed(object sender, EventArgs e)
        {
            Log("WINDOW CLOSED EVENT");
            try
            {
                StopPaymentCountdown();
                if (_cts != null)
                {
                    _cts.Cancel();
                    _cts.Dispose();
                }
                if (HomepageVideo != null)
                {
                    HomepageVideo.Stop();
                    HomepageVideo.Source = null;
                }
                if (PaymentVideo != null)
                {
                    PaymentVideo.Stop();
                    PaymentVideo.Source = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// async void is needed for a WPF click handler; StartPaymentAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void PalmPay_Click(object sender, RoutedEventArgs e)
        {
            Log("USER CLICK: PALMPAY");
            await StartPaymentAsync("palm");
        }

        private async void FacePay_Click(object sender, RoutedEventArgs e)
        {
            Log("USER CLICK: FACEPAY");
            await StartPaymentAsync("face");
        }

        /// <summary>
        /// Runs the whole payment in order: create session, poll for a temp_id, charge, write the
        /// receipt file, finalize the session, then shut down. Each outcome ends the process with
        /// its own code: 0 after success, the charge's exit code (at least 1) after a declined
        /// charge, 1 after other errors and 2 after cancellation. Any cancellation of _cts during
        /// an await surfaces as OperationCanceledException, which is handled separately.
        /// </summary>
        private async Task StartPaymentAsync(string method)
        {
            if (_config == null)
            {
                ShowError("Konfiguratsiya yuklanmagan.");
                return;
            }
            if (!string.Equals(method, "palm", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(method, "face", StringComparison.OrdinalIgnoreCase))
            {
                ShowError("Noma'lum to‘lov turi.");
                return;
            }

            _paymentMethod = method;
            // Cancelling the previous source lets any earlier flow unwind at its next await before
            // a fresh token is issued to this run.
            if (_cts != null)
            {
                _cts.Cancel();
            }
            _cts = new CancellationTokenSource();
            // This run keeps its own source and session id, so an earlier flow still unwinding
            // after Back can't finalize, stop or end this one.
            CancellationTokenSource cts = _cts;
            // Set only after step 1 succeeds. A non-empty value is what makes the error and cancel
            // paths call FinalizeSessionAsync.
            string sessionId = null;

            // Buttons are disabled before any await so a second tap can't start a parallel flow.
            SetMethodButtonsEnabled(false);
            MethodView.Visibility = Visibility.Collapsed;
            ProcessView.Visibility = Visibility.Visible;
            BackButton.Visibility = Visibility.Visible;
            StartPaymentCountdown();

            PalmFrame.Visibility = method == "palm" ? Visibility.Visible : Visibility.Collapsed;
            FaceFrame.Visibility = method == "face" ? Visibility.Visible : Visibility.Collapsed;
            ProcessTitle.Text = method == "palm" ? "PalmPay orqali to‘lov" : "FacePay orqali to‘lov";
            ProcessSubtitle.Text = "";

            // Must run after _paymentMethod is set, because it picks the palm or face video from
            // that field.
            LoadPaymentVideo();

            StatusText.Text = "Payment session yaratilmoqda...";
            StatusHint.Text = "Iltimos, kuting.";

            try
            {
                Log("============================================================");
                Log("PAYMENT FLOW START");
                Log("METHOD       : " + _paymentMethod);
                Log("ORDER ID     : " + _orderId);
                Log("PAYMENT ID   : " + _paymentId);
                Log("AMOUNT       : " + _sum.ToString("N2") + " UZS");
                Log("BASE URL     : " + _config.BaseUrl);
                Log("ZOOMRAD URL  : " + _config.BaseUrlzoomrad);
                Log("============================================================");

                // Step 1; throws if the server returns no session_id. From the next line on, the
                // catch blocks will finalize this session.
                PaymentSessionResponse session = await CreatePaymentSessionAsync(cts.Token);
                sessionId = session.session_id;
                Log("STEP 1 COMPLETE: PAYMENT SESSION CREATED");
                Log("SESSION ID   : " + sessionId);

                StatusText.Text = "To‘lov kutilmoqda...";
                StatusHint.Text = method == "palm" ? "Kaftingizni skanerga tuting." : "Yuzingizni skaner oldida tuting.";

                Log("STEP 2 START: WAITING FOR PAYMENT SESSION STATUS");
                // Step 2; returns only on state "ok" with a temp_id. Otherwise it throws:
                // TimeoutException after its own 90 seconds, or OperationCanceledException when
                // the countdown or a button cancels.
                PaymentStatusResult status = await WaitPaymentSessionAsync(sessionId, cts.Token);
                _tempId = status.TempId;
                Log("STEP 2 COMPLETE: PAYMENT SESSION STATUS = OK");
                Log("TEMP ID      : " + _tempId);

                StatusText.Text = "To‘lov tasdiqlanmoqda...";
                StatusHint.Text = "Bank/to‘lov serveridan javob kutilmoqda.";

                Log("STEP 3 START: CHARGE PAYMENT");
                Log("CHARGE TEMP ID: " + _tempId);

                ChargeResult charge = await ChargePaymentAsync(_tempId, cts.Token);

                Log("STEP 3 COMPLETE: CHARGE RESPONSE RECEIVED");

                // A declined or unrecognised charge has no exception; it comes back as a result
                // with IsPaid false and is handled here.
                if (!charge.IsPaid)
                {
                    string chargeErrorMessage = !string.IsNullOrWhiteSpace(charge.FailureMessage)
                        ? charge.FailureMessage
                        : "CHARGE PAID bo‘lmadi.";

                    // A non-positive code is raised to 1 so a declined charge can never exit with
                    // 0, which means success. ChargePaymentAsync currently always sets 1.
                    int chargeExitCode = charge.ExitCode <= 0 ? 1 : charge.ExitCode;

                    Log("CHARGE TERMINAL ERROR -> EXIT " + chargeExitCode.ToString() +
                        ". Message=" + chargeErrorMessage,
                        true);

                    if (!string.IsNullOrWhiteSpace(sessionId))
                    {
                        // The session is reported as failed before the process exits;
                        // FinalizeSessionAsync never throws.
                        await FinalizeSessionAsync(sessionId, method, "failed", chargeErrorMessage);
                    }

                    CompleteError(chargeErrorMessage, chargeExitCode);
                    return;
                }

                Log("CHARGE RESULT: PAID");
                Log("TRANSACTION ID: " + charge.TransactionId);
                Log("CHARGE ID    : " + charge.ChargeId);
                Log("MASKED PAN   : " + charge.MaskedPan);

                StatusText.Text = "To‘lov muvaffaqiyatli...";
                StatusHint.Text = "CPay fayli yaratilmoqda.";

                Log("STEP 4 START: CREATING CPAY FILE");

                // The receipt is written before the session is finalized. If writing throws, the
                // general catch below finalizes the session as failed and exits with 1, even
                // though the charge already came back PAID.
                CreateCPayFile(charge, method);
                Log("STEP 4 COMPLETE: CPAY FILE CREATED SUCCESSFULLY.");

                Log("STEP 5 START: FINALIZING PAYMENT SESSION");
                await FinalizeSessionAsync(sessionId, method, "success", "Payment completed successfully.");
                Log("STEP 5 COMPLETE: PAYMENT SESSION FINALIZED");

                StatusText.Text = "To‘lov muvaffaqiyatli yakunlandi.";
                StatusHint.Text = "Oyna yopilmoqda...";

                // A short pause so the success message is drawn before the application shuts down.
                await Task.Delay(300);
                CompleteSuccess();
            }
            catch (OperationCanceledException)
            {
                Log("PAYMENT CANCELLED.", true);
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    await FinalizeSessionAsync(sessionId, method, "cancelled", "Payment cancelled by user.");
                }
                // IsClosing is true once dispatcher shutdown has begun; in that case the dialog
                // and the second shutdown are skipped. After Back, ProcessView is hidden, or shows
                // a newer flow whose own source is in _cts, so they are skipped too and a method
                // can be chosen again.
                if (!IsClosing && _cts == cts && ProcessView.Visibility == Visibility.Visible)
                {
                    // ShowError blocks on a message box until it is dismissed, and then
                    // CompleteCancelled exits with code 2, as after the countdown expires.
                    ShowError("To‘lov bekor qilindi.");
                    CompleteCancelled("To‘lov bekor qilindi.");
                }
            }
            catch (Exception ex)
            {
                Log("PAYMENT ERROR: " + ex.ToString(), true);
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    await FinalizeSessionAsync(sessionId, method, "failed", ex.Message);
                }
                // Likewise, a flow that Back has left ends here without shutting down.
                if (!IsClosing && _cts == cts && ProcessView.Visibility == Visibility.Visible)
                {
                    CompleteError(ex.Message);
                }
            }
            finally
            {
                // A flow that a newer one replaced leaves the countdown and buttons to that one.
                if (_cts == cts)
                {
                    StopPaymentCountdown();
                }

                if (!IsClosing && _cts == cts)
                {
                    SetMethodButtonsEnabled(true);
                }
            }
        }

        /// <summary>
        /// Sets a new 90-second deadline and shows 90 straight away, without waiting for the first
        /// tick.
        /// </summary>
        private void StartPaymentCountdown()
        {
            if (_paymentCountdownTimer == null)
            {
                Log("COUNTDOWN START SKIPPED: timer is null.", true);
                return;
            }

            _paymentCountdownDeadlineUtc = DateTime.UtcNow.AddSeconds(PaymentCountdownSeconds);
            _lastDisplayedCountdownSeconds = -1;
            if (PaymentTimerText != null)
            {
                PaymentTimerText.Text = PaymentCountdownSeconds.ToString();
            }
            // Stopping before starting resets the interval, so the first tick comes a full 200 ms
            // after a restart.
            _paymentCountdownTimer.Stop();
            _paymentCountdownTimer.Start();
            Log("PAYMENT COUNTDOWN START: " + PaymentCountdownSeconds.ToString() + " seconds");
        }

        private void StopPaymentCountdown()
        {
            if (_paymentCountdownTimer != null)
            {
                _paymentCountdownTimer.Stop();
            }
            _lastDisplayedCountdownSeconds = -1;
        }

        /// <summary>
        /// Recomputes the whole seconds left on each tick and redraws only when the number changes,
        /// so the log gets about one line per second rather than five. For example, 89.3 s left
        /// rounds up to 90 and 0.1 s left to 1. Zero is reached only at or after the deadline, and
        /// reaching it cancels the flow.
        /// </summary>
        private void PaymentCountdownTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                TimeSpan remaining = _paymentCountdownDeadlineUtc - DateTime.UtcNow;
                int displaySeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
                if (displaySeconds != _lastDisplayedCountdownSeconds)
                {
                    _lastDisplayedCountdownSeconds = displaySeconds;
                    if (PaymentTimerText != null)
                    {
                        PaymentTimerText.Text = displaySeconds.ToString();
                    }
                    Log("PAYMENT COUNTDOWN: " + displaySeconds.ToString() + "s");
                }

                if (displaySeconds <= 0)
                {
                    StopPaymentCountdown();
                    if (PaymentTimerText != null)
                    {
                        PaymentTimerText.Text = "0";
                    }
                    // Cancelling _cts here makes the awaiting flow throw
                    // OperationCanceledException, so expiry ends as a cancellation with exit code
                    // 2, not as an error.
                    Log("PAYMENT COUNTDOWN EXPIRED: cancelling payment flow.", true);
                    if (_cts != null)
                    {
                        _cts.Cancel();
                    }
                }
            }
            catch (Exception ex)
            {
                StopPaymentCountdown();
                Log("PAYMENT COUNTDOWN ERROR: " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// PATCHes {BaseUrl}/api/v1/{facepay|palmpay}/payment-session/{id}/finalize with the state
        /// and message. It is best effort: a blank id returns at once, and every exception is
        /// logged and swallowed, so callers on error paths never fail a second time.
        /// </summary>
        private async Task FinalizeSessionAsync(string sessionId, string method, string state, string message = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                Log("FINALIZE SKIPPED: sessionId bo'sh.", true);
                return;
            }

            try
            {
                // The prefix must match the one used when the session was created, which holds
                // because the flow that created it passes its own method.
                string finalizePaymentPrefix =
                    string.Equals(method, "face", StringComparison.OrdinalIgnoreCase)
                        ? "facepay"
                        : "palmpay";

                string finalizeUrl =
                    _config.BaseUrl.TrimEnd('/') +
                    "/api/v1/" +
                    finalizePaymentPrefix + "/payment-session/" +
                    sessionId +
                    "/finalize";

                Log("FINALIZE PAYMENT METHOD: " + method);
                Log("FINALIZE PAYMENT PREFIX: " + finalizePaymentPrefix);

                // state is "success", "failed" or "cancelled" from the callers in this file. A
                // null message is serialized as an explicit JSON null.
                var body = new FinalizeRequest
                {
                    state = state,
                    message = message
                };

                string jsonBody = JsonConvert.SerializeObject(body);

                Log("FINALIZE REQUEST START");
                Log("FINALIZE METHOD : PATCH");
                Log("FINALIZE URL    : " + finalizeUrl);
                Log("FINALIZE STATE  : " + state);
                Log("FINALIZE MESSAGE: " + message);
                Log("FINALIZE BODY   : " + jsonBody);

                // CancellationToken.None lets finalizing succeed even after _cts was cancelled,
                // which is exactly when the cancel path needs it. SendHttpAsync still retries on
                // timeouts and server errors.
                string response = await SendHttpAsync(finalizeUrl, "PATCH", jsonBody, CancellationToken.None);

                Log("FINALIZE RESPONSE BODY: " + response);
                Log("FINALIZE REQUEST COMPLETE");
            }
            catch (Exception ex)
            {
                Log("FINALIZE ERROR: " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Body of the finalize PATCH; the attributes fix the JSON keys as "state" and "message".
        /// </summary>
        public class FinalizeRequest
        {
            [JsonProperty("state")]
            public string state { get; set; }

            [JsonProperty("message")]
            public string message { get; set; }
        }

        /// <summary>
        /// Only session_id is read from the create-session response; other JSON fields are ignored.
        /// </summary>
        private class PaymentSessionResponse
        {
            public string session_id { get; set; }
        }

        /// <summary>
        /// POSTs the order to {BaseUrl}/api/v1/{facepay|palmpay}/payment-session and returns the
        /// parsed response. An empty body or a missing session_id throws, so the caller always gets
        /// a usable id.
        /// </summary>
        private async Task<PaymentSessionResponse> CreatePaymentSessionAsync(CancellationToken cancellationToken)
        {
            string paymentPrefix =
                string.Equals(_paymentMethod, "face", StringComparison.OrdinalIgnoreCase)
                    ? "facepay"
                    : "palmpay";

            string url = _config.BaseUrl.TrimEnd('/') + "/api/v1/" + paymentPrefix + "/payment-session";

            // Converts to hundredths and rounds halves away from zero. For example, 15000 gives
            // 1500000 and 12.345 gives 1234.5, which rounds to 1235.
            long totalSum = (long)Math.Round(_sum * 100m, 0, MidpointRounding.AwayFromZero);

            var payload = new
            {
                total_sum = totalSum,
                order_id = _orderId,
                merchant_id = SessionMerchantId
            };

            string body = JsonConvert.SerializeObject(payload);

            Log("------------------------------------------------------------");
            Log("CREATE PAYMENT SESSION");
            Log("SESSION METHOD      : POST");
            Log("SESSION PAYMENT TYPE: " + _paymentMethod);
            Log("SESSION URL         : " + url);
            Log("SESSION AMOUNT      : " + _sum.ToString("N2") + " UZS");
            Log("SESSION TOTAL_SUM   : " + totalSum.ToString());
            Log("SESSION ORDER_ID    : " + _orderId);
            Log("SESSION MERCHANT_ID : " + SessionMerchantId);
            Log("SESSION REQUEST BODY: " + body);
            Log("------------------------------------------------------------");

            // Cancellation of the shared token aborts the upload or a retry delay; HTTP errors
            // that can be retried are retried up to three times inside SendHttpAsync.
            string response = await SendHttpAsync(url, "POST", body, cancellationToken);

            Log("SESSION RESPONSE: " + response);

            if (string.IsNullOrWhiteSpace(response))
            {
                throw new Exception("Payment session API bo‘sh response qaytardi.");
            }

            PaymentSessionResponse result =
                JsonConvert.DeserializeObject<PaymentSessionResponse>(response);

            if (result == null || string.IsNullOrWhiteSpace(result.session_id))
            {
                throw new Exception("Serverdan session_id olinmadi.");
            }

            return result;
        }

        /// <summary>
        /// Shape of the session status response: a state string and, once the scan is confirmed,
        /// the temp_id that the charge needs.
        /// </summary>
        private class CallbackData
        {
            public string state { get; set; }
            public string temp_id { get; set; }
        }

        /// <summary>
        /// Carries the confirmed temp_id from polling to the charge step.
        /// </summary>
        private class PaymentStatusResult
        {
            public string TempId { get; set; }
        }

        /// <summary>
        /// Polls GET {BaseUrl}/api/v1/{prefix}/payment-session/{id} about once a second for up to
        /// 90 seconds. It returns on state "ok" with a temp_id and throws on cancelled, canceled,
        /// not_found, "ok" without temp_id, unparseable JSON or timeout. Any other state, an empty
        /// body or a network failure just leads to the next poll.
        /// </summary>
        private async Task<PaymentStatusResult> WaitPaymentSessionAsync(string sessionId, CancellationToken cancellationToken)
        {
            DateTime startedAt = DateTime.UtcNow;
            DateTime deadline = startedAt.AddSeconds(90);
            int attempt = 0;
            string paymentPrefix =
                string.Equals(_paymentMethod, "face", StringComparison.OrdinalIgnoreCase)
                    ? "facepay"
                    : "palmpay";

            string url =
                _config.BaseUrl.TrimEnd('/') +
                "/api/v1/" +
                paymentPrefix + "/payment-session/" +
                sessionId;

            Log("------------------------------------------------------------");
            Log("POLLING START");
            Log("POLLING URL       : " + url);
            Log("POLLING TIMEOUT   : 90 seconds");
            Log("POLLING INTERVAL  : 1 second");
            Log("------------------------------------------------------------");

            // The deadline is checked only between polls, so one slow request (SendHttpAsync may
            // retry) can make the total run past 90 seconds.
            while (DateTime.UtcNow < deadline)
            {
                // Catches a cancellation that arrives between polls, before another request is
                // sent.
                cancellationToken.ThrowIfCancellationRequested();
                attempt++;

                try
                {
                    Log("POLL #" + attempt + " START");

                    Stopwatch sw = Stopwatch.StartNew();
                    string response = await SendHttpAsync(url, "GET", null, cancellationToken);
                    sw.Stop();

                    Log("POLL #" + attempt + " COMPLETE. Elapsed=" +
                        sw.ElapsedMilliseconds + " ms");

                    Log("POLL #" + attempt + " RESPONSE: " + response);

                    if (!string.IsNullOrWhiteSpace(response))
                    {
                        CallbackData status =
                            JsonConvert.DeserializeObject<CallbackData>(response);

                        if (status == null)
                        {
                            Log("POLL #" + attempt + " ERROR: JSON DESERIALIZE RESULT = NULL",
                                true);

                            throw new Exception("STATUS response NULL.");
                        }

                        // The state is trimmed and lower-cased, so " OK " matches "ok". A missing
                        // state becomes null and counts as not ready.
                        string state = status.state?.Trim().ToLowerInvariant();

                        Log("POLL #" + attempt + " STATE   : [" + (state ?? "NULL") + "]");
                        Log("POLL #" + attempt + " TEMP_ID : [" + (status.temp_id ?? "") + "]");

                        if (state == "ok")
                        {
                            if (string.IsNullOrWhiteSpace(status.temp_id))
                            {
                                Log("POLL #" + attempt +
                                    " ERROR: state=ok, BUT temp_id IS EMPTY.",
                                    true);

                                throw new Exception("state=ok bo‘ldi, lekin temp_id olinmadi.");
                            }

                            Log("POLL #" + attempt +
                                ": PAYMENT CONFIRMED BY SERVER.");

                            Log("POLLING FINISHED. TotalAttempts=" + attempt);

                            return new PaymentStatusResult
                            {
                                TempId = status.temp_id
                            };
                        }

                        if (state == "cancelled" || state == "canceled")
                        {
                            Log("POLL #" + attempt +
                                ": PAYMENT CANCELLED BY SERVER.",
                                true);

                            // This exception is caught by the general handler below, logged and
                            // rethrown, so a server-side cancellation ends the flow as an error
                            // with exit 1, not as a user cancellation.
                            throw new Exception("To‘lov bekor qilindi.");
                        }

                        if (state == "not_found")
                        {
                            Log("POLL #" + attempt +
                                ": SESSION NOT FOUND.",
                                true);

                            throw new Exception("Payment session topilmadi.");
                        }

                        // Any state not listed above, such as a pending one, is treated as still
                        // waiting.
                        Log("POLL #" + attempt +
                            ": PAYMENT NOT READY. " +
                            "CurrentState=[" + (state ?? "NULL") + "]. " +
                            "Next poll after 1 second.");
                    }
                    else
                    {
                        Log("POLL #" + attempt +
                            ": EMPTY RESPONSE.",
                            true);
                    }
                }
                catch (OperationCanceledException)
                {
                    Log("POLL #" + attempt +
                        ": CANCELED.",
                        true);

                    throw;
                }
                catch (WebException ex)
                {
                    Log("POLL #" + attempt +
                        " WEB ERROR: " + ex.ToString(),
                        true);
                }
                catch (Exception ex)
                {
                    Log("POLL #" + attempt +
                        " ERROR: " + ex.ToString(),
                        true);

                    throw;
                }

                // Remaining time is measured after the poll, so no one-second wait starts once the
                // deadline has passed.
                TimeSpan remaining = deadline - DateTime.UtcNow;

                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                Log("POLL #" + attempt +
                    ": WAITING 1 SECOND. " +
                    "Remaining=" + (int)remaining.TotalSeconds + "s");

                // The delay observes the token, so cancelling during the wait throws
                // OperationCanceledException, which leaves the loop outside the try.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            TimeSpan totalElapsed = DateTime.UtcNow - startedAt;

            Log("POLLING TIMEOUT. Attempts=" + attempt +
                ", Elapsed=" + totalElapsed.TotalSeconds.ToString("F1") + "s",
                true);

            // Reached only when the deadline passes without "ok"; it surfaces as an error with
            // exit 1, not as a cancellation.
            throw new TimeoutException("Payment session timeout: 90 sekund.");
        }

        /// <summary>
        /// Property names match the charge service's camelCase JSON. Only status, transactionId,
        /// chargeId, maskedPan, failureCode, failureMessage and message are read here.
        /// </summary>
        private class ChargeResponse
        {
            public string transactionId { get; set; }
            public string orderId { get; set; }
            public string status { get; set; }
            public string chargeId { get; set; }
            public string maskedPan { get; set; }
            public long? amount { get; set; }
            public string processedAt { get; set; }
            public string failureCode { get; set; }
            public string failureMessage { get; set; }
            public string code { get; set; }
            public string message { get; set; }
            public string requestId { get; set; }
        }

        /// <summary>
        /// Result the charge step hands to StartPaymentAsync. ExitCode and FailureMessage are
        /// meaningful only when IsPaid is false.
        /// </summary>
        private class ChargeResult
        {
            public bool IsPaid { get; set; }
            public int ExitCode { get; set; }
            public string TransactionId { get; set; }
            public string ChargeId { get; set; }
            public string MaskedPan { get; set; }
            public string FailureMessage { get; set; }
        }

        /// <summary>
        /// Status code and body from the signed call. It is returned for HTTP error statuses too,
        /// so the caller can read the JSON of a rejection.
        /// </summary>
        private class HttpResult
        {
            public int StatusCode { get; set; }
            public string ResponseBody { get; set; }
        }

        /// <summary>
        /// Sends a signed POST to {BaseUrlzoomrad}/api/v1/payment/charge and maps the reply status.
        /// PAID returns a paid result; FAILED and unknown statuses return an unpaid result with
        /// exit code 1 and no retry. PENDING, or a failure with no HTTP response, is retried every
        /// five seconds at most until a 90-second deadline, after which it throws TimeoutException.
        /// </summary>
        private async Task<ChargeResult> ChargePaymentAsync(string tempId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(tempId))
            {
                throw new Exception("temp_id bo‘sh.");
            }

            if (string.IsNullOrWhiteSpace(_config.BaseUrlzoomrad))
            {
                throw new Exception("BaseUrlzoomrad sozlanmagan.");
            }

            string path = "/api/v1/payment/charge";
            string url = _config.BaseUrlzoomrad.TrimEnd('/') + path;
            // Same rounding as the session request, so both servers see the same amount in
            // hundredths.
            long amount = (long)Math.Round(_sum * 100m, 0, MidpointRounding.AwayFromZero);

            string chargeType =
                string.Equals(_paymentMethod, "face", StringComparison.OrdinalIgnoreCase)
                    ? "FACE"
                    : "PALM";

            // The body is serialized once before the loop, so every retry sends the same bytes,
            // including the same freshly generated orderId GUID.
            var payload = new
            {
                orderId = Guid.NewGuid().ToString(),
                merchantId = _config.MerchantId,
                terminalId = _config.TerminalId,
                type = chargeType,
                tempId = tempId,
                amount = amount
            };

            string body = JsonConvert.SerializeObject(payload);

            Log("------------------------------------------------------------");
            Log("CHARGE PREPARATION");
            Log("CHARGE URL       : " + url);
            Log("CHARGE PATH      : " + path);
            Log("CHARGE ORDER ID  : " + _paymentId);
            Log("CHARGE MERCHANT  : " + _config.MerchantId);
            Log("CHARGE TERMINAL  : " + _config.TerminalId);
            Log("CHARGE SELECTED METHOD: " + _paymentMethod);
            Log("CHARGE TYPE      : " + chargeType);
            Log("CHARGE TEMP ID   : " + tempId);
            Log("CHARGE AMOUNT    : " + amount);
            Log("CHARGE BODY      : " + body);
            Log("CHARGE SECRET    : HMAC calculated, value hidden");
            Log("------------------------------------------------------------");

            // This 90-second window starts only after polling finished and runs separately from
            // the on-screen countdown, which may cancel the flow first.
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // The timestamp and signature are rebuilt on each attempt because the
                    // timestamp changes, while path and body stay the same.
                    long timestamp =
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // The signed text is four lines: Unix milliseconds, the verb, the path without
                    // host, and the exact JSON body. With timestamp T and body B, it is
                    // "T\nPOST\n/api/v1/payment/charge\nB".
                    string signaturePayload =
                        timestamp + "\n" +
                        "POST\n" +
                        path + "\n" +
                        body;

                    // Throws when SecretKey is blank. The loop catches only cancellation and web
                    // exceptions, so that failure ends the flow with exit 1.
                    string signature = CreateHmacSha256(
                        _config.SecretKey,
                        signaturePayload);

                    Log("CHARGE ATTEMPT START");
                    Log("CHARGE SELECTED METHOD: " + _paymentMethod);
                    Log("CHARGE REQUEST TYPE: " + chargeType);
                    Log("CHARGE REQUEST URL: " + url);
                    Log("CHARGE REQUEST BODY: " + body);
                    Log("CHARGE TIMESTAMP: " + timestamp);
                    Log("CHARGE SIGNATURE: <HIDDEN>");

                    // An HTTP error status still returns normally with its body; only a failure
                    // with no response at all reaches the WebException handler below.
                    HttpResult http =
                        await SendSignedChargeRequestAsync(
                        url,
                        body,
                        timestamp,
                        signature,
                        cancellationToken);

                    Log("CHARGE RESPONSE RECEIVED");
                    Log("CHARGE RESPONSE HTTP STATUS: " + http.StatusCode);
                    Log("CHARGE RESPONSE BODY: " + http.ResponseBody);

                    ChargeResponse response = null;

                    if (!string.IsNullOrWhiteSpace(http.ResponseBody))
                    {
                        response = JsonConvert.DeserializeObject<ChargeResponse>(http.ResponseBody);
                    }

                    // An empty body throws here, and a non-JSON body already made
                    // DeserializeObject throw. Neither is caught by this loop, so both end the
                    // flow as errors.
                    if (response == null)
                    {
                        throw new Exception("CHARGE response JSON parse qilinmadi.");
                    }

                    // The status is trimmed and upper-cased, so "paid" and " Paid " both count as
                    // PAID.
                    string status = response.status?.Trim().ToUpperInvariant();

                    Log("CHARGE PARSED STATUS: [" + (status ?? "NULL") + "]");

                    if (status == "PAID")
                    {
                        Log("CHARGE STATUS = PAID");

                        return new ChargeResult
                        {
                            IsPaid = true,
                            TransactionId = response.transactionId,
                            ChargeId = response.chargeId,
                            MaskedPan = response.maskedPan
                        };
                    }

                    // The failure message falls back from failureMessage to message to a fixed
                    // text, so the user never sees a blank message.
                    if (status == "FAILED")
                    {
                        Log("CHARGE STATUS = FAILED. " +
                            "Code=" + response.failureCode + ", " +
                            "Message=" + (response.failureMessage ?? response.message),
                            true);

                        Log("CHARGE FAILED -> NO RETRY. Payment flow will finish immediately.", true);
                        return new ChargeResult
                        {
                            IsPaid = false,
                            ExitCode = 1,
                            FailureMessage = response.failureMessage ?? response.message ?? "CHARGE FAILED."
                        };
                    }

                    // Waits at most five seconds, or whatever is left if that is less. For
                    // example, with 3 s left it waits 3 s, tries once more, and on PENDING again
                    // finds no time left and leaves through the timeout.
                    if (status == "PENDING")
                    {
                        Log("CHARGE STATUS = PENDING. Only PENDING is retried until the 90-second deadline.");

                        TimeSpan remaining = deadline - DateTime.UtcNow;

                        if (remaining <= TimeSpan.Zero)
                        {
                            break;
                        }

                        await Task.Delay(
                            remaining > TimeSpan.FromSeconds(5)
                                ? TimeSpan.FromSeconds(5)
                                : remaining,
                            cancellationToken);

                        continue;
                    }

                    // Any other status, or a missing one, is final and is not retried.
                    string unknownStatusMessage = "Noma'lum CHARGE status: " + response.status;

                    Log("CHARGE UNKNOWN STATUS -> EXIT 1. Message=" + unknownStatusMessage, true);

                    return new ChargeResult
                    {
                        IsPaid = false,
                        ExitCode = 1,
                        FailureMessage = unknownStatusMessage
                    };
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (WebException ex)
                {
                    Log("CHARGE WEB ERROR: " + ex.Message, true);

                    TimeSpan remaining = deadline - DateTime.UtcNow;

                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }

                    await Task.Delay(
                        remaining > TimeSpan.FromSeconds(5)
                            ? TimeSpan.FromSeconds(5)
                            : remaining,
                        cancellationToken);
                }
            }

            Log("CHARGE TIMEOUT: 90 seconds reached while status remained PENDING or request kept failing.", true);
            throw new TimeoutException("CHARGE timeout: 90 sekund.");
        }

        /// <summary>
        /// Shape of the receipt file. The JSON key names come from the attributes and mix styles
        /// ("order_id", "totalSum", "paymentid"), so changing them changes the file format.
        /// </summary>
        private class CurrentPayment
        {
            [JsonProperty("order_id")]
            public string order_id { get; set; }

            /// <summary>
            /// Unlike the request payloads, this stores the amount in whole units as parsed, not
            /// multiplied by 100.
            /// </summary>
            [JsonProperty("totalSum")]
            public decimal TotalSum { get; set; }

            [JsonProperty("paymentid")]
            public string PaymentId { get; set; }

            [JsonProperty("transactionId")]
            public string TransactionId { get; set; }

            [JsonProperty("chargeId")]
            public string ChargeId { get; set; }

            [JsonProperty("maskedPan")]
            public string MaskedPan { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("fiskal_url")]
            public string FiskalUrl { get; set; }
        }

        /// <summary>
        /// JSON shape with keys orderId, paymentid and status; it is not built anywhere in this
        /// file.
        /// </summary>
        private class OrderIndexEntry
        {
            [JsonProperty("orderId")]
            public string OrderId { get; set; }

            [JsonProperty("paymentid")]
            public string PaymentId { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }
        }

        /// <summary>
        /// Writes the paid charge as indented JSON to a file named after _paymentId in a fixed
        /// folder, creating the folder if needed. Status is always "PAID", because it is called
        /// only after a paid charge, and fiskal_url is left empty.
        /// </summary>
        private void CreateCPayFile(ChargeResult charge, string method)
        {
            const string folder = @"C:\SolviLio";

            Directory.CreateDirectory(folder);

            // A blank payment id falls back to one shared name, so such payments overwrite each
            // other's file.
            string fileName = string.IsNullOrWhiteSpace(_paymentId)
                ? "cpay_unknown.json"
                : "cpay_" + _paymentId + ".json";

            string filePath = Path.Combine(folder, fileName);

            var currentPayment = new CurrentPayment
            {
                order_id = _orderId,
                TotalSum = _sum,
                PaymentId = _paymentId,
                TransactionId = charge.TransactionId,
                ChargeId = charge.ChargeId,
                MaskedPan = charge.MaskedPan,
                Status = "PAID",
                Type =
                    string.Equals(method, "face", StringComparison.OrdinalIgnoreCase)
                        ? "FACE"
                        : "PALM",
                FiskalUrl = ""
            };

            string json = JsonConvert.SerializeObject(
                currentPayment,
                Formatting.Indented);

            // File.WriteAllText replaces any existing file with the same name.
            File.WriteAllText(filePath, json, Encoding.UTF8);

            Log("CPAY FILE PATH: " + filePath);
            Log("CPAY FILE CONTENT: " + json);
            Log("CPAY SAQLANDI: " + filePath + ". " +
                "OrderId=" + _orderId + ", " +
                "PaymentId=" + _paymentId + ", " +
                "Type=" + currentPayment.Type);
        }

        /// <summary>
        /// Sends a JSON request with HttpWebRequest and returns the response body for a success
        /// status. It makes up to three attempts, waiting two seconds between them, and retries
        /// only timeouts, connect failures, 429 and 5xx. Other HTTP errors, unexpected exceptions
        /// and cancellation are rethrown at once.
        /// </summary>
        private async Task<string> SendHttpAsync(string url, string method, string body, CancellationToken cancellationToken)
        {
            const int retryCount = 3;

            for (int attempt = 1; attempt <= retryCount; attempt++)
            {
                // A fresh id for each attempt ties together the log lines of a single request.
                string requestId = Guid.NewGuid().ToString("N");
                Stopwatch stopwatch = Stopwatch.StartNew();

                Log("============================================================");
                Log("HTTP REQUEST START [" + requestId + "]");
                Log("HTTP METHOD       : " + method);
                Log("HTTP URL          : " + url);
                Log("HTTP ATTEMPT      : " + attempt + "/" + retryCount);
                Log("HTTP CONTENT TYPE : application/json");
                Log("HTTP BODY         : " + (body ?? "<EMPTY>"));

                try
                {
                    HttpWebRequest request =
                        (HttpWebRequest)WebRequest.Create(url);

                    request.Method = method;
                    request.ContentType = "application/json";
                    request.Accept = "application/json";
                    request.Timeout = 10000;
                    request.ReadWriteTimeout = 10000;

                    Log("[" + requestId + "] REQUEST OBJECT CREATED");
                    Log("[" + requestId + "] Timeout=10000ms, ReadWriteTimeout=10000ms");

                    // The configured token is sent as the whole Authorization value, with no
                    // scheme added in front. A blank token sends no header.
                    if (!string.IsNullOrWhiteSpace(_config.AuthToken))
                    {
                        request.Headers.Add(
                            "Authorization",
                            _config.AuthToken);

                        Log("[" + requestId + "] Authorization header added (VALUE HIDDEN)");
                    }
                    else
                    {
                        Log("[" + requestId + "] Authorization header NOT configured");
                    }

                    // Only these verbs carry a body; GET, and any call with a null body, goes out
                    // without Content-Length.
                    if ((method == "POST" ||
                         method == "PATCH" ||
                         method == "PUT") &&
                        body != null)
                    {
                        byte[] bytes =
                            Encoding.UTF8.GetBytes(body);

                        // Content-Length must be set before the request stream is opened.
                        request.ContentLength = bytes.Length;

                        Log("[" + requestId + "] REQUEST BODY BYTES: " + bytes.Length);
                        Log("[" + requestId + "] OPENING REQUEST STREAM...");

                        // Disposing the stream ends the upload before the response is requested.
                        using (Stream stream =
                            await request.GetRequestStreamAsync())
                        {
                            Log("[" + requestId + "] REQUEST STREAM OPENED");

                            await stream.WriteAsync(
                                bytes,
                                0,
                                bytes.Length,
                                cancellationToken);

                            Log("[" + requestId + "] REQUEST BODY SENT SUCCESSFULLY");
                        }

                        Log("[" + requestId + "] REQUEST STREAM CLOSED");
                    }
                    else
                    {
                        Log("[" + requestId + "] NO REQUEST BODY TO SEND");
                    }

                    Log("[" + requestId + "] WAITING FOR SERVER RESPONSE...");

                    // GetResponseAsync takes no token, so a cancel during this wait is seen only
                    // when the call returns or fails.
                    using (WebResponse response =
                        await request.GetResponseAsync())
                    {
                        using (Stream stream =
                            response.GetResponseStream())
                        {
                            using (StreamReader reader =
                                new StreamReader(stream))
                            {
                                string responseBody =
                                    await reader.ReadToEndAsync();

                                stopwatch.Stop();

                                HttpWebResponse httpResponse =
                                    response as HttpWebResponse;

                                // The status text is used only for the log; the caller gets only
                                // the body.
                                string statusText =
                                    httpResponse != null
                                        ? ((int)httpResponse.StatusCode).ToString()
                                          + " "
                                          + httpResponse.StatusDescription
                                        : "UNKNOWN";

                                Log("[" + requestId + "] RESPONSE RECEIVED");
                                Log("[" + requestId + "] HTTP STATUS : " + statusText);
                                Log("[" + requestId + "] RESPONSE BODY: " + responseBody);
                                Log("[" + requestId + "] REQUEST COMPLETE. " +
                                    "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms");
                                Log("============================================================");

                                return responseBody;
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    stopwatch.Stop();

                    Log("[" + requestId + "] WEB EXCEPTION");
                    Log("[" + requestId + "] ERROR STATUS : " + ex.Status);
                    Log("[" + requestId + "] ERROR MESSAGE: " + ex.Message);

                    if (ex.Response is HttpWebResponse errorResponse)
                    {
                        Log("[" + requestId + "] HTTP ERROR STATUS: " +
                            ((int)errorResponse.StatusCode) + " " +
                            errorResponse.StatusDescription);

                        // Reading the error body is only for logging; a failure while reading it
                        // is logged and the retry decision still follows.
                        try
                        {
                            using (Stream stream =
                                errorResponse.GetResponseStream())
                            {
                                using (StreamReader reader =
                                    new StreamReader(stream))
                                {
                                    string errorBody =
                                        await reader.ReadToEndAsync();

                                    Log("[" + requestId + "] HTTP ERROR BODY: " + errorBody);
                                }
                            }
                        }
                        catch (Exception readEx)
                        {
                            Log("[" + requestId + "] ERROR BODY READ FAILED: " + readEx, true);
                        }
                    }

                    // For example, a 503 on attempt 1 waits two seconds and tries again, while a
                    // 404 is rethrown at once. A third retryable failure is also rethrown.
                    bool retry =
                        ex.Status == WebExceptionStatus.Timeout ||
                        ex.Status == WebExceptionStatus.ConnectFailure;

                    if (ex.Response is HttpWebResponse http)
                    {
                        retry = retry ||
                                http.StatusCode == HttpStatusCode.TooManyRequests ||
                                (int)http.StatusCode >= 500;
                    }

                    Log("[" + requestId + "] RETRY DECISION: " +
                        "Retry=" + retry + ", " +
                        "Attempt=" + attempt + "/" + retryCount);

                    if (!retry || attempt >= retryCount)
                    {
                        Log("[" + requestId + "] REQUEST FAILED PERMANENTLY. " +
                            "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms",
                            true);

                        Log("============================================================");
                        throw;
                    }

                    Log("[" + requestId + "] RETRYING AFTER 2 SECONDS...");

                    // The delay observes the token, so cancelling during the back-off ends the
                    // call with OperationCanceledException.
                    await Task.Delay(
                        TimeSpan.FromSeconds(2),
                        cancellationToken);

                    Log("[" + requestId + "] RETRY DELAY FINISHED");
                    Log("============================================================");
                }
                catch (OperationCanceledException)
                {
                    stopwatch.Stop();

                    Log("[" + requestId + "] HTTP REQUEST CANCELED. " +
                        "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms",
                        true);

                    Log("============================================================");
                    throw;
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();

                    Log("[" + requestId + "] HTTP REQUEST UNEXPECTED ERROR: " + ex,
                        true);

                    Log("============================================================");
                    throw;
                }
            }

            // The loop either returns or throws on its last attempt, so this line only satisfies
            // the compiler's need for a return path.
            throw new Exception("HTTP request failed.");
        }

        /// <summary>
        /// Makes one signed POST with no retries of its own, because ChargePaymentAsync controls
        /// retries. It returns the status and body even for HTTP error statuses and rethrows only
        /// when no HTTP response exists, or on cancellation or unexpected errors.
        /// </summary>
        private async Task<HttpResult> SendSignedChargeRequestAsync(
            string url,
            string body,
            long timestamp,
            string signature,
            CancellationToken cancellationToken)
        {
            string requestId = Guid.NewGuid().ToString("N");
            Stopwatch stopwatch = Stopwatch.StartNew();

            Log("============================================================");
            Log("SIGNED HTTP REQUEST START [" + requestId + "]");
            Log("SIGNED METHOD     : POST");
            Log("SIGNED URL        : " + url);
            Log("SIGNED TIMESTAMP  : " + timestamp);
            Log("SIGNED BODY       : " + body);
            Log("SIGNED API KEY    : " + (string.IsNullOrWhiteSpace(_config.ApiKey) ? "<EMPTY>" : "<HIDDEN>"));
            Log("SIGNED SIGNATURE  : " + (string.IsNullOrWhiteSpace(signature) ? "<EMPTY>" : "<HIDDEN>"));

            try
            {
                HttpWebRequest request =
                    (HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;

                Log("[" + requestId + "] SIGNED REQUEST OBJECT CREATED");
                Log("[" + requestId + "] Timeout=15000ms, ReadWriteTimeout=15000ms");

                // The headers carry the API key, the same timestamp that went into the signature,
                // and the hex HMAC. A receiver can rebuild the signed text only if body and path
                // are unchanged.
                request.Headers.Add("X-Api-Key", _config.ApiKey);
                request.Headers.Add("X-Timestamp", timestamp.ToString());
                request.Headers.Add("X-Signature", signature);

                Log("[" + requestId + "] X-Api-Key HEADER ADDED (VALUE HIDDEN)");
                Log("[" + requestId + "] X-Timestamp HEADER ADDED");
                Log("[" + requestId + "] X-Signature HEADER ADDED (VALUE HIDDEN)");

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;

                Log("[" + requestId + "] BODY BYTES: " + bytes.Length);
                Log("[" + requestId + "] OPENING REQUEST STREAM...");

                using (Stream stream = await request.GetRequestStreamAsync())
                {
                    Log("[" + requestId + "] REQUEST STREAM OPENED");

                    await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);

                    Log("[" + requestId + "] SIGNED REQUEST BODY SENT");
                }

                Log("[" + requestId + "] REQUEST STREAM CLOSED");
                Log("[" + requestId + "] WAITING FOR SIGNED SERVER RESPONSE...");

                // Only the response phase is wrapped here. A failure while connecting or uploading
                // goes straight to the outer handlers and is rethrown.
                try
                {
                    using (HttpWebResponse response =
                        (HttpWebResponse)await request.GetResponseAsync())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string responseBody = await reader.ReadToEndAsync();
                        stopwatch.Stop();

                        Log("[" + requestId + "] SIGNED RESPONSE RECEIVED");
                        Log("[" + requestId + "] HTTP STATUS: " +
                            ((int)response.StatusCode) + " " +
                            response.StatusDescription);
                        Log("[" + requestId + "] RESPONSE BODY: " + responseBody);
                        Log("[" + requestId + "] SIGNED REQUEST COMPLETE. " +
                            "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms");
                        Log("============================================================");

                        return new HttpResult
                        {
                            StatusCode = (int)response.StatusCode,
                            ResponseBody = responseBody
                        };
                    }
                }
                catch (WebException ex)
                {
                    Log("[" + requestId + "] SIGNED REQUEST WEB EXCEPTION: " + ex.Status);
                    Log("[" + requestId + "] SIGNED REQUEST ERROR: " + ex.Message);

                    // An HTTP error status is turned into a normal result, so a 4xx reply whose
                    // JSON says FAILED is still read as a declined charge.
                    if (ex.Response is HttpWebResponse errorResponse)
                    {
                        string errorBody = "";
                        try
                        {
                            using (Stream stream = errorResponse.GetResponseStream())
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                errorBody = await reader.ReadToEndAsync();
                            }
                        }
                        catch (Exception readEx)
                        {
                            Log("[" + requestId + "] ERROR RESPONSE BODY READ FAILED: " + readEx, true);
                        }

                        Log("[" + requestId + "] HTTP ERROR STATUS: " +
                            ((int)errorResponse.StatusCode) + " " +
                            errorResponse.StatusDescription);
                        Log("[" + requestId + "] HTTP ERROR BODY: " + errorBody);

                        stopwatch.Stop();
                        Log("[" + requestId + "] SIGNED REQUEST COMPLETE WITH HTTP ERROR. " +
                            "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms", true);
                        Log("============================================================");

                        return new HttpResult
                        {
                            StatusCode = (int)errorResponse.StatusCode,
                            ResponseBody = errorBody
                        };
                    }

                    // With no HTTP response, the exception is rethrown. The outer general catch
                    // logs it again and rethrows it, and ChargePaymentAsync then retries it as a
                    // WebException.
                    stopwatch.Stop();
                    Log("[" + requestId + "] SIGNED REQUEST FAILED WITHOUT HTTP RESPONSE. " +
                        "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms", true);
                    Log("============================================================");
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                Log("[" + requestId + "] SIGNED REQUEST CANCELED. " +
                    "Elapsed=" + stopwatch.ElapsedMilliseconds + " ms", true);
                Log("============================================================");
                throw;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                Log("[" + requestId + "] SIGNED REQUEST UNEXPECTED ERROR: " + ex, true);
                Log("============================================================");
                throw;
            }
        }

        /// <summary>
        /// Computes HMAC-SHA256 over the UTF-8 bytes of payload, keyed with the UTF-8 bytes of
        /// secret, and returns it as 64 lowercase hex characters. A blank secret throws before any
        /// hashing.
        /// </summary>
        private static string CreateHmacSha256(string secret, string payload)
        {
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new Exception("SecretKey sozlanmagan.");
            }

            byte[] secretBytes =
                Encoding.UTF8.GetBytes(secret);

            byte[] payloadBytes =
                Encoding.UTF8.GetBytes(payload);

            using (HMACSHA256 hmac =
                new HMACSHA256(secretBytes))
            {
                byte[] hash =
                    hmac.ComputeHash(payloadBytes);

                StringBuilder builder =
                    new StringBuilder(hash.Length * 2);

                // "x2" writes each byte as two lowercase hex digits, so byte 10 becomes "0a".
                foreach (byte b in hash)
                {
                    builder.Append(
                        b.ToString("x2"));
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Reads param.json from the application's base directory. It throws if the file is
        /// missing, unparseable, or lacks BaseUrl or BaseUrlzoomrad. ApiKey, SecretKey and
        /// AuthToken are not required here: a blank SecretKey only fails when the charge is signed,
        /// and a blank AuthToken just omits the header.
        /// </summary>
        private PluginConfig LoadConfig()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.Combine(baseDir, "param.json");

            Log("CONFIG LOAD START");
            Log("CONFIG PATH: " + configPath);

            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("param.json topilmadi: " + configPath);
            }

            string json = File.ReadAllText(configPath, Encoding.UTF8);

            Log("CONFIG FILE READ OK. Bytes=" +
                Encoding.UTF8.GetByteCount(json));
            // The raw JSON holds the keys, so only its byte count is logged; the keys are later
            // shown as EMPTY or HIDDEN.
            Log("CONFIG JSON: <HIDDEN>");

            PluginConfig config =
                JsonConvert.DeserializeObject<PluginConfig>(json);

            if (config == null)
            {
                throw new Exception("param.json parse qilinmadi.");
            }

            if (string.IsNullOrWhiteSpace(config.BaseUrl))
            {
                throw new Exception("BaseUrl sozlanmagan.");
            }

            if (string.IsNullOrWhiteSpace(config.BaseUrlzoomrad))
            {
                throw new Exception("BaseUrlzoomrad sozlanmagan.");
            }

            Log("CONFIG VALIDATION SUCCESS");
            Log("CONFIG BaseUrl          : " + config.BaseUrl);
            Log("CONFIG BaseUrlzoomrad   : " + config.BaseUrlzoomrad);
            Log("CONFIG ApiKey           : " +
                (string.IsNullOrWhiteSpace(config.ApiKey) ? "<EMPTY>" : "<HIDDEN>"));
            Log("CONFIG SecretKey        : " +
                (string.IsNullOrWhiteSpace(config.SecretKey) ? "<EMPTY>" : "<HIDDEN>"));
            Log("CONFIG MerchantId       : " + config.MerchantId);
            Log("CONFIG TerminalId       : " + config.TerminalId);
            Log("CONFIG PaymentType      : " + config.PaymentType);
            Log("CONFIG AuthToken        : " +
                (string.IsNullOrWhiteSpace(config.AuthToken) ? "<EMPTY>" : "<HIDDEN>"));
            Log("CONFIG LOAD COMPLETE");

            return config;
        }

        /// <summary>
        /// Enables or disables every button inside MethodView. CancelProcessButton and BackButton
        /// sit outside that view, so the exclusion keeps them active in any case.
        /// </summary>
        private void SetMethodButtonsEnabled(bool enabled)
        {
            if (MethodView == null)
            {
                return;
            }

            foreach (var button in FindButtons(MethodView))
            {
                if (button != CancelProcessButton &&
                    button != BackButton)
                {
                    button.IsEnabled = enabled;
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth first and yields each Button, including ones nested inside
        /// other controls. It sees only elements already in the visual tree, so it finds nothing
        /// before the window has been laid out.
        /// </summary>
        private IEnumerable<Button> FindButtons(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child =
                    VisualTreeHelper.GetChild(parent, i);

                if (child is Button button)
                {
                    yield return button;
                }

                foreach (Button nested in FindButtons(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Acts only while the process view is showing. It stops the countdown, cancels the flow
        /// and returns the screen to method selection at once. The flow it cancelled then unwinds
        /// through its cancel path, which finalizes the session.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Log("USER CLICK: BACK");

            if (ProcessView.Visibility == Visibility.Visible)
            {
                StopPaymentCountdown();

                if (_cts != null)
                {
                    _cts.Cancel();
                }

                try
                {
                    PaymentVideo.Stop();
                    PaymentVideo.Source = null;
                }
                catch
                {
                }

                ProcessView.Visibility = Visibility.Collapsed;
                MethodView.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Collapsed;

                SetMethodButtonsEnabled(true);

                StatusText.Text = "To‘lov usulini tanlang";
                StatusHint.Text = "PalmPay yoki FacePay usulini tanlang.";
            }
        }

        /// <summary>
        /// Cancels the flow and starts shutdown with exit code 2 straight away, without waiting for
        /// the cancelled flow to finish finalizing.
        /// </summary>
        private void CancelProcess_Click(object sender, RoutedEventArgs e)
        {
            Log("USER CLICK: CANCEL PAYMENT");

            StopPaymentCountdown();

            if (_cts != null)
            {
                _cts.Cancel();
            }
            CompleteCancelled("To‘lov bekor qilindi.");
        }

        /// <summary>
        /// Same effect as the in-process cancel button: it ends the process with code 2 whether or
        /// not a payment is running.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Log("USER CLICK: CLOSE WINDOW");
            StopPaymentCountdown();
            if (_cts != null)
            {
                _cts.Cancel();
            }
            CompleteCancelled("To‘lov bekor qilindi.");
        }

        /// <summary>
        /// Ends the process with exit code 0. If Application.Shutdown throws, Environment.Exit
        /// still guarantees the code.
        /// </summary>
        private void CompleteSuccess()
        {
            try
            {
                StopPaymentCountdown();
                Log("PAYMENT EXE EXIT = 0 (SUCCESS)");
                if (_cts != null) _cts.Cancel();
                Application.Current.Shutdown(0);
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Ends the process with exitCode, 1 by default, after writing the message to standard
        /// error for whatever launched this process. If shutdown throws, Environment.Exit keeps the
        /// same code.
        /// </summary>
        private void CompleteError(string message, int exitCode = 1)
        {
            try
            {
                StopPaymentCountdown();

                // A blank message is replaced so that standard error never receives an empty line.
                string errorMessage = string.IsNullOrWhiteSpace(message)
                    ? "To‘lov amalga oshmadi."
                    : message;

                Log(
                    "PAYMENT EXE EXIT = " + exitCode + " (ERROR). " +
                    "MESSAGE=" + errorMessage,
                    true);

                try
                {
                    Console.Error.WriteLine(errorMessage);
                    Console.Error.Flush();
                }
                catch
                {
                }

                if (_cts != null)
                {
                    _cts.Cancel();
                }

                Application.Current.Shutdown(exitCode);
            }
            catch
            {
                Environment.Exit(exitCode);
            }
        }

        /// <summary>
        /// Ends the process with exit code 2, the code kept for cancellation, and writes the
        /// message to standard error like CompleteError.
        /// </summary>
        private void CompleteCancelled(string message = "To‘lov bekor qilindi.")
        {
            try
            {
                StopPaymentCountdown();

                string errorMessage = string.IsNullOrWhiteSpace(message)
                    ? "To‘lov bekor qilindi."
                    : message;

                Log("PAYMENT EXE EXIT = 2 (CANCELLED). MESSAGE=" + errorMessage);

                try
                {
                    Console.Error.WriteLine(errorMessage);
                    Console.Error.Flush();
                }
                catch
                {
                }

                if (_cts != null)
                {
                    _cts.Cancel();
                }

                Application.Current.Shutdown(2);
            }
            catch
            {
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Shows a blocking error dialog and resets the screen to method selection. A call from a
        /// background thread is re-run on the UI thread with Dispatcher.Invoke, which waits until
        /// the dialog is closed.
        /// </summary>
        private void ShowError(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowError(message)));
                return;
            }

            StatusText.Text = "To‘lovda xatolik";
            StatusHint.Text = message;

            MessageBox.Show(
                this,
                message,
                "SolviLio Payment",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            MethodView.Visibility = Visibility.Visible;
            ProcessView.Visibility = Visibility.Collapsed;
            BackButton.Visibility = Visibility.Collapsed;
            SetMethodButtonsEnabled(true);
        }

        /// <summary>
        /// True once dispatcher shutdown has started. StartPaymentAsync checks it so that it does
        /// not touch the UI or shut down a second time.
        /// </summary>
        private bool IsClosing
        {
            get
            {
                return Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished;
            }
        }
        /// <summary>
        /// Videos are looked up in an Assets folder under the application's base directory.
        /// </summary>
        private string GetAssetsVideoPath(string fileName)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string filePath = Path.Combine(baseDir, "Assets", fileName);

            Log("VIDEO PATH: " + filePath);

            return filePath;
        }

        private void HomepageVideo_Loaded(object sender, RoutedEventArgs e)
        {
            LoadHomepageVideo();
        }

        /// <summary>
        /// Sets the looping homepage video. If the file is missing, the player is left empty and
        /// only a log line records it.
        /// </summary>
        private void LoadHomepageVideo()
        {
            try
            {
                string filePath = GetAssetsVideoPath("homepage.mp4");

                if (!File.Exists(filePath))
                {
                    Log("HOMEPAGE VIDEO NOT FOUND: " + filePath, true);
                    return;
                }

                // Stopping before the source changes resets a player that may already be running.
                HomepageVideo.Stop();
                HomepageVideo.Source = new Uri(filePath, UriKind.Absolute);

                Log("HOMEPAGE VIDEO SOURCE SET: " + filePath);
            }
            catch (Exception ex)
            {
                Log("HOMEPAGE VIDEO LOAD ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Playback starts only once the media has opened, since Manual loaded behaviour never
        /// plays on its own; volume and mute are forced again here.
        /// </summary>
        private void HomepageVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                HomepageVideo.Volume = 0;
                HomepageVideo.IsMuted = true;
                HomepageVideo.Position = TimeSpan.Zero;
                HomepageVideo.Play();

                Log("HOMEPAGE VIDEO PLAY");
            }
            catch (Exception ex)
            {
                Log("HOMEPAGE VIDEO PLAY ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Rewinding to zero and playing again makes the video loop without end.
        /// </summary>
        private void HomepageVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                HomepageVideo.Position = TimeSpan.Zero;
                HomepageVideo.Play();
            }
            catch (Exception ex)
            {
                Log("HOMEPAGE VIDEO LOOP ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Media errors are only logged; the screen keeps working without the video.
        /// </summary>
        private void HomepageVideo_MediaFailed(
            object sender,
            ExceptionRoutedEventArgs e)
        {
            string errorMessage =
                e != null && e.ErrorException != null
                    ? e.ErrorException.ToString()
                    : "Unknown MediaElement error.";

            Log("HOMEPAGE VIDEO FAILED: " + errorMessage, true);
        }

        /// <summary>
        /// Picks facepay.mp4 or palmpay.mp4 from _paymentMethod, so it must be called after that
        /// field is set. A missing file leaves the player empty.
        /// </summary>
        private void LoadPaymentVideo()
        {
            try
            {
                string videoName;

                if (string.Equals(
                        _paymentMethod,
                        "face",
                        StringComparison.OrdinalIgnoreCase))
                {
                    videoName = "facepay.mp4";
                }
                else
                {
                    videoName = "palmpay.mp4";
                }

                string filePath = GetAssetsVideoPath(videoName);

                if (!File.Exists(filePath))
                {
                    Log("PAYMENT VIDEO NOT FOUND: " + filePath, true);
                    return;
                }

                PaymentVideo.Stop();
                PaymentVideo.Source = new Uri(filePath, UriKind.Absolute);

                Log("PAYMENT VIDEO SOURCE SET: " + filePath);
            }
            catch (Exception ex)
            {
                Log("PAYMENT VIDEO LOAD ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Starts the payment video once it has opened, muted and from the beginning, just like the
        /// homepage player.
        /// </summary>
        private void PaymentVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                PaymentVideo.Volume = 0;
                PaymentVideo.IsMuted = true;
                PaymentVideo.Position = TimeSpan.Zero;
                PaymentVideo.Play();

                Log("PAYMENT VIDEO PLAY");
            }
            catch (Exception ex)
            {
                Log("PAYMENT VIDEO PLAY ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Loops the payment video by rewinding on each end.
        /// </summary>
        private void PaymentVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            try
            {
                PaymentVideo.Position = TimeSpan.Zero;
                PaymentVideo.Play();
            }
            catch (Exception ex)
            {
                Log("PAYMENT VIDEO LOOP ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// A payment video error is only logged and never affects the payment flow.
        /// </summary>
        private void PaymentVideo_MediaFailed(
            object sender,
            ExceptionRoutedEventArgs e)
        {
            string errorMessage =
                e != null && e.ErrorException != null
                    ? e.ErrorException.ToString()
                    : "Unknown MediaElement error.";

            Log("PAYMENT VIDEO FAILED: " + errorMessage, true);
        }

        /// <summary>
        /// Appends to PaymentWpf.log in a fixed folder, creating it if needed. Each line gets a
        /// prefix with local time, level, process id and thread id. The file is opened and closed
        /// on every call, and any failure is swallowed, so logging can never break a payment.
        /// </summary>
        private static void Log(string message, bool isError = false)
        {
            try
            {
                string folder = @"C:\SolviLio";

                Directory.CreateDirectory(folder);

                string logFile = Path.Combine(folder, "PaymentWpf.log");

                // Line endings are normalized and the text is split, so a multi-line message such
                // as a stack trace gets the prefix on every line; a null message becomes the text
                // <NULL>.
                string safeMessage =
                    message == null
                        ? "<NULL>"
                        : message
                            .Replace("\r\n", "\n")
                            .Replace("\r", "\n");

                string[] lines = safeMessage.Split('\n');

                // The prefix is built once per call, so all lines of one message share the same
                // time, for example "[INFO] [PID:4120] [TID:1]" after the bracketed local time.
                string prefix =
                    string.Format(
                        "[{0:yyyy-MM-dd HH:mm:ss.fff}] {1} [PID:{2}] [TID:{3}] ",
                        DateTime.Now,
                        isError ? "[ERROR]" : "[INFO]",
                        Process.GetCurrentProcess().Id,
                        Thread.CurrentThread.ManagedThreadId);

                // The lock covers the whole open-write-close, so entries from several threads in
                // this process don't interleave inside one message.
                lock (LogLock)
                {
                    using (StreamWriter writer =
                        new StreamWriter(
                            logFile,
                            true,
                            Encoding.UTF8))
                    {
                        foreach (string line in lines)
                        {
                            writer.WriteLine(prefix + line);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
