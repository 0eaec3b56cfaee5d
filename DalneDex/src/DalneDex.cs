/*
 * Registers an electronic payment method with the iiko Front host. When a payment is taken, it
 * runs PaymentWpfDemo.exe from the plugin's own folder and passes it the sum, order id and payment
 * id as command-line switches. The plugin class holds the registration handle, and a nested
 * processor answers the host's payment callbacks; only Pay does real work, while the other
 * callbacks log and return. Pay blocks while LaunchPaymentExeAndWait starts the app, makes the
 * till window its owner, waits for it to exit, and turns the exit code and stderr text into a
 * result: 0 is success, 2 is cancellation and anything else is failure. Every step goes through
 * the static Log helper, which appends to one file next to the DLL and never throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace DalneDex
{
    [PluginLicenseModuleId(21015808)]
    public sealed class DalneDex : IFrontPlugin
    {
        /// <summary>
        /// Folder of the plugin DLL. GetDirectoryName returns null for an empty assembly location
        /// or a root path, and then the app domain's base directory is used, so the log path is
        /// never built from null.
        /// </summary>
        private static readonly string PluginDirectory =
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            ?? AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Public so other code can reach the same log file; it is placed beside the DLL.
        /// </summary>
        public static readonly string LogFilePath =
            Path.Combine(PluginDirectory, "pluginpayment.log");

        /// <summary>
        /// Handle the host returns for the registered payment system. Disposing it in Dispose ends
        /// the registration, and it stays null if the constructor threw before registering.
        /// </summary>
        private readonly IDisposable paymentSystemSubscription;

        /// <summary>
        /// Any failure during registration is logged with its full exception text and then
        /// rethrown, so the host sees the plugin fail to load.
        /// </summary>
        public DalneDex()
        {
            try
            {
                EnsureLogDirectory();

                Log("==================================================");
                Log("DalneDex START");
                Log("Plugin directory: " + PluginDirectory);

                // A fresh processor instance is handed to the host; the processor keeps no fields,
                // so each callback works only from its arguments.
                paymentSystemSubscription = PluginContext.Operations.RegisterPaymentSystem(
                    new SolvilioPaymentProcessor(),
                    false,
                    default(FiscalPaymentTypeGroup));

                Log("DalneDex successfully loaded.");
            }
            catch (Exception ex)
            {
                Log("PLUGIN CONSTRUCTOR ERROR: " + ex, true);
                throw;
            }
        }

        /// <summary>
        /// Errors while ending the registration are logged but not rethrown, so disposal never
        /// throws back into the host.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (paymentSystemSubscription != null)
                    paymentSystemSubscription.Dispose();

                Log("DalneDex disposed.");
            }
            catch (Exception ex)
            {
                Log("DISPOSE ERROR: " + ex, true);
            }
        }

        /// <summary>
        /// Best effort only: any failure, such as a denied or invalid path, is swallowed. A later
        /// write that fails is swallowed as well.
        /// </summary>
        private static void EnsureLogDirectory()
        {
            try
            {
                string directory = Path.GetDirectoryName(LogFilePath);

                if (!string.IsNullOrWhiteSpace(directory) &&
                    !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one line from the local time to the millisecond in brackets, then [INFO] or
        /// [ERROR], then the message, so Log("x", true) gives "[&lt;time&gt;] [ERROR] x". The
        /// folder is checked again on every call in case it was removed, and any I/O failure is
        /// swallowed so logging never throws into payment code.
        /// </summary>
        public static void Log(string message, bool isError = false)
        {
            string line =
                string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] ", DateTime.Now) +
                (isError ? "[ERROR]" : "[INFO]") +
                " " +
                message;

            try
            {
                EnsureLogDirectory();
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Outcome of one run of the payment app: its exit code, plus either the stderr text or a
        /// fallback message for non-zero codes.
        /// </summary>
        private sealed class PaymentExeProcessResult
        {
            public int ExitCode { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Host-facing processor; its key and display name are constants, and it holds no state
        /// between calls.
        /// </summary>
        private sealed class SolvilioPaymentProcessor : IPaymentProcessor
        {
            public string PaymentSystemKey
            {
                get { return "Solvilio"; }
            }

            public string PaymentSystemName
            {
                get { return "Palm"; }
            }

            /// <summary>
            /// Blocks the calling thread until the payment app exits. Returning normally is the
            /// only success path. Every other outcome, including a null order or item, a missing
            /// exe or a non-zero exit code, leaves as an exception after being logged.
            /// </summary>
            public void Pay(
                decimal sum,
                IOrder order,
                IPaymentItem paymentItem,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IOperationService operationService,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("==================================================");
                Log("PAYMENT START. Sum=" + sum + ", TransactionId=" + transactionId);

                try
                {
                    // Both ids are needed for the app's arguments, so null inputs fail before
                    // anything is launched.
                    if (order == null)
                        throw new Exception("IOrder order NULL.");

                    if (paymentItem == null)
                        throw new Exception("IPaymentItem NULL.");

                    string orderId = order.Id.ToString();
                    string paymentId = paymentItem.Id.ToString();

                    Log(
                        "PAYMENT DATA. TotalSum=" + sum +
                        ", OrderId=" + orderId +
                        ", PaymentId=" + paymentId +
                        ", TransactionId=" + transactionId);

                    PaymentExeProcessResult result =
                        LaunchPaymentExeAndWait(sum, orderId, paymentId);

                    if (result.ExitCode == 0)
                    {
                        Log("PaymentWpfDemo.exe RESULT = SUCCESS.");
                        return;
                    }

                    // Stderr text is used when present. Otherwise exit code 2 selects the
                    // cancellation text and any other code selects the failure text.
                    string message =
                        string.IsNullOrWhiteSpace(result.Message)
                            ? (result.ExitCode == 2
                                ? "To'lov bekor qilindi."
                                : "To'lov amalga oshmadi.")
                            : result.Message;

                    // A cancellation (code 2) is written at INFO level here, while other codes are
                    // written as errors.
                    Log(
                        "PaymentWpfDemo.exe RESULT = ERROR/CANCELLED. ExitCode=" +
                        result.ExitCode +
                        ", Message=" + message,
                        result.ExitCode != 2);

                    // The message becomes the exception text, so the app's stderr output is what
                    // the caller receives.
                    throw new Exception(message);
                }
                catch (Exception ex)
                {
                    // Logs the full exception and rethrows the same object with a bare throw,
                    // which keeps its stack trace.
                    Log("PAYMENT ERROR: " + ex, true);
                    throw;
                }
            }

            /// <summary>
            /// Runs the app synchronously in this order: check paths and ids, start the process,
            /// find its main window, attach that window to the till window, wait for exit, read
            /// stderr, and map the exit code to a result. Only 0 and 2 are handled specially; every
            /// other code, negative ones included, counts as a failure.
            /// </summary>
            private PaymentExeProcessResult LaunchPaymentExeAndWait(
                decimal totalSum,
                string orderId,
                string paymentId)
            {
                // Computed again here without the base-directory fallback, so an unknown location
                // becomes an exception.
                string dllDirectory = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrWhiteSpace(dllDirectory))
                    throw new Exception("DLL joylashgan papkani aniqlab bo'lmadi.");

                string exePath = Path.Combine(
                    dllDirectory,
                    "PaymentWpfDemo.exe");

                Log("DLL DIRECTORY: " + dllDirectory);
                Log("EXE PATH: " + exePath);

                // The app must sit beside the DLL; if the file is missing, the call stops before
                // any process is started.
                if (!File.Exists(exePath))
                {
                    Log("PaymentWpfDemo.exe NOT FOUND.", true);

                    throw new FileNotFoundException(
                        "PaymentWpfDemo.exe topilmadi. EXE DLL bilan bir papkada bo'lishi kerak.",
                        exePath);
                }

                if (string.IsNullOrWhiteSpace(orderId))
                    throw new ArgumentException("OrderId bo'sh.", "orderId");

                if (string.IsNullOrWhiteSpace(paymentId))
                    throw new ArgumentException("PaymentId bo'sh.", "paymentId");

                // The invariant culture always uses a dot as the decimal separator whatever the
                // till's regional settings. For example, 1250.50m becomes 1250.50 and the switch
                // reads --total-sum="1250.50".
                string totalSumText =
                    totalSum.ToString(CultureInfo.InvariantCulture);

                // Each value is wrapped in quotes and escaped, so spaces or quotes inside it stay
                // within one argument.
                string arguments =
                    "--total-sum=\"" + EscapeArgument(totalSumText) + "\" " +
                    "--order-id=\"" + EscapeArgument(orderId) + "\" " +
                    "--payment-id=\"" + EscapeArgument(paymentId) + "\"";

                // Read before the process starts, so it records the window that was in front when
                // Pay ran rather than the payment app. It can be zero, and then no owner is set.
                IntPtr iikoHwnd = GetForegroundWindow();

                Log(
                    "START PAYMENT EXE. TotalSum=" + totalSumText +
                    ", OrderId=" + orderId +
                    ", PaymentId=" + paymentId +
                    ", iikoHwnd=" + iikoHwnd);

                // Shell execute must be off for stderr to be redirected. Stdout is not redirected,
                // so only stderr carries the result message.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    WorkingDirectory = dllDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // The using block releases the Process object after the result is read; by then
                // the app has already exited.
                using (Process process = Process.Start(startInfo))
                {
                    // Process.Start returns null when no new process was started, and that is
                    // reported as a launch failure.
                    if (process == null)
                        throw new Exception("PaymentWpfDemo.exe ishga tushmadi.");

                    Log("PaymentWpfDemo.exe STARTED. PID=" + process.Id);

                    // Stderr is drained from the start, so an app that writes more than the pipe
                    // holds is never blocked and can still exit.
                    Task<string> errorReader = process.StandardError.ReadToEndAsync();

                    try
                    {
                        // Waits up to 5 s for the app's message loop to go idle. This throws for a
                        // process without a GUI or one that has already exited, so a failure here
                        // is only logged as a warning.
                        process.WaitForInputIdle(5000);
                    }
                    catch (Exception ex)
                    {
                        Log("WaitForInputIdle warning: " + ex.Message);
                    }

                    IntPtr exeWindowHandle = IntPtr.Zero;

                    // Polls for the main window up to 100 times with 100 ms pauses, about 10 s in
                    // all, and stops early once a handle appears or the app exits. Refresh is
                    // needed because Process caches MainWindowHandle after it is first read.
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            if (process.HasExited)
                                break;

                            process.Refresh();
                            exeWindowHandle = process.MainWindowHandle;

                            if (exeWindowHandle != IntPtr.Zero)
                                break;
                        }
                        catch
                        {
                        }

                        Thread.Sleep(100);
                    }

                    // One more read after the loop picks up a window that appeared during the last
                    // pause. If it throws, for example after the process has exited, the earlier
                    // value is kept.
                    try
                    {
                        process.Refresh();
                        exeWindowHandle = process.MainWindowHandle;
                    }
                    catch
                    {
                    }

                    Log("PaymentWpfDemo window handle = " + exeWindowHandle);

                    // An owned window stays above its owner and is minimised with it. Without both
                    // handles, the app runs as an ordinary top-level window.
                    if (exeWindowHandle != IntPtr.Zero && iikoHwnd != IntPtr.Zero)
                    {
                        try
                        {
                            SetWindowOwner(exeWindowHandle, iikoHwnd);
                            Log("PaymentWpfDemo window attached to iiko Front.");
                        }
                        catch (Exception ex)
                        {
                            Log("Could not attach EXE window to iiko: " + ex, true);
                        }
                    }
                    else
                    {
                        Log(
                            "WARNING: iiko yoki EXE window handle topilmadi. EXE oddiy oynada ishlaydi.",
                            true);
                    }

                    Log("WAITING FOR PaymentWpfDemo.exe...");
                    // There is no timeout, so the payment thread stays here until the app closes.
                    process.WaitForExit();

                    int exitCode = process.ExitCode;
                    string errorMessage = string.Empty;

                    try
                    {
                        // The stderr text read while the app ran, trimmed, becomes the message.
                        // If it is empty, a fixed text replaces it below for non-zero codes.
                        errorMessage = errorReader.Result.Trim();
                    }
                    catch (Exception ex)
                    {
                        Log("Could not read EXE stderr: " + ex, true);
                    }

                    Log(
                        "PaymentWpfDemo.exe FINISHED. " +
                        "PID=" + process.Id + ", " +
                        "ExitCode=" + exitCode + ", " +
                        "Message=" + errorMessage);

                    if (exitCode == 0)
                    {
                        Log("EXE RESULT: SUCCESS");

                        return new PaymentExeProcessResult
                        {
                            ExitCode = 0,
                            Message = errorMessage
                        };
                    }

                    // Exit code 2 means cancellation; with empty stderr, the fixed cancellation
                    // text is used.
                    if (exitCode == 2)
                    {
                        Log(
                            "EXE RESULT: CANCELLED. Message=" + errorMessage,
                            true);

                        return new PaymentExeProcessResult
                        {
                            ExitCode = 2,
                            Message = string.IsNullOrWhiteSpace(errorMessage)
                                ? "To'lov bekor qilindi."
                                : errorMessage
                        };
                    }

                    // Any other code, such as 1 or -1, is a failure; with empty stderr, a fixed
                    // text naming the exe is used.
                    Log(
                        "EXE RESULT: ERROR. ExitCode=" + exitCode + ", " +
                        "Message=" + errorMessage,
                        true);

                    return new PaymentExeProcessResult
                    {
                        ExitCode = exitCode,
                        Message = string.IsNullOrWhiteSpace(errorMessage)
                            ? "PaymentWpfDemo.exe xato bilan tugadi."
                            : errorMessage
                    };
                }
            }

            /// <summary>
            /// Backslashes are escaped before quotes, so the backslash added for a quote is not
            /// doubled: a"b becomes a\"b and a\b becomes a\\b. Null yields an empty string, which
            /// gives an empty quoted switch value.
            /// </summary>
            private static string EscapeArgument(string value)
            {
                if (value == null)
                    return string.Empty;

                return value
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"");
            }

            /// <summary>
            /// Index passed to SetWindowLong and SetWindowLongPtr that selects a top-level window's
            /// owner.
            /// </summary>
            private const int GWLP_HWNDPARENT = -8;

            [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", SetLastError = true)]
            private static extern IntPtr GetForegroundWindow();

            /// <summary>
            /// 64-bit user32 exports SetWindowLongPtr, while 32-bit user32 exports only
            /// SetWindowLong, so both entry points are declared and one is chosen by pointer size.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
            private static extern IntPtr SetWindowLongPtr64(
                IntPtr hWnd,
                int nIndex,
                IntPtr dwNewLong);

            [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
            private static extern IntPtr SetWindowLong32(
                IntPtr hWnd,
                int nIndex,
                IntPtr dwNewLong);

            /// <summary>
            /// Makes ownerWindow the owner of childWindow; if either handle is zero, the call does
            /// nothing.
            /// </summary>
            private static void SetWindowOwner(
                IntPtr childWindow,
                IntPtr ownerWindow)
            {
                if (childWindow == IntPtr.Zero)
                    return;

                if (ownerWindow == IntPtr.Zero)
                    return;

                IntPtr previous;

                // IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit export.
                if (IntPtr.Size == 8)
                {
                    previous = SetWindowLongPtr64(
                        childWindow,
                        GWLP_HWNDPARENT,
                        ownerWindow);
                }
                else
                {
                    previous = SetWindowLong32(
                        childWindow,
                        GWLP_HWNDPARENT,
                        ownerWindow);
                }

                // The call returns the previous owner value; a zero return is logged as an error
                // together with the last Win32 error code.
                if (previous == IntPtr.Zero)
                {
                    int error = Marshal.GetLastWin32Error();

                    Log(
                        "SetWindowLongPtr/SetWindowLong returned zero. " +
                        "Win32Error=" + error,
                        true);
                }
            }

            /// <summary>
            /// Only logs the ids; the payment app is not started.
            /// </summary>
            public void EmergencyCancelPayment(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("EmergencyCancelPayment. Order=" + orderId +
                    ", Payment=" + paymentId +
                    ", Transaction=" + transactionId);
            }

            /// <summary>
            /// Only logs the order and payment ids.
            /// </summary>
            public void CollectData(
                Guid orderId,
                Guid paymentId,
                IUser cashier,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("CollectData. Order=" + orderId +
                    ", Payment=" + paymentId);
            }

            /// <summary>
            /// Always returns true without looking at its arguments.
            /// </summary>
            public bool OnPreliminaryPaymentEditing(
                IOrder order,
                IPaymentItem paymentItem,
                IUser cashier,
                IOperationService operationService,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                return true;
            }

            /// <summary>
            /// Only logs the refund request with its sum; the payment app is not started, so
            /// nothing reaches it.
            /// </summary>
            public void ReturnPayment(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("ReturnPayment. Order=" + orderId +
                    ", Payment=" + paymentId +
                    ", Transaction=" + transactionId +
                    ", Sum=" + sum);
            }

            /// <summary>
            /// Always false, which matches PaySilently below, since that method always throws.
            /// </summary>
            public bool CanPaySilently(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                IPaymentDataContext context)
            {
                return false;
            }

            public void PaySilently(
                decimal sum,
                IOrder order,
                IPaymentItem paymentItem,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IPaymentDataContext context)
            {
                throw new NotSupportedException("Silent payment is not supported.");
            }

            /// <summary>
            /// Logs only. A null order or item is written as an empty id, because a null Guid?
            /// concatenates as an empty string.
            /// </summary>
            public void OnPaymentAdded(
                IOrder order,
                IPaymentItem paymentItem,
                IUser cashier,
                IOperationService operationService,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("OnPaymentAdded. Order=" +
                    (order == null ? (Guid?)null : order.Id) +
                    ", Payment=" +
                    (paymentItem == null ? (Guid?)null : paymentItem.Id));
            }

            public void OnPaymentDeleting(
                IOrder order,
                IPaymentItem paymentItem,
                IUser cashier,
                IOperationService operationService,
                IReceiptPrinter printer,
                IViewManager viewManager,
                IPaymentDataContext context)
            {
                Log("OnPaymentDeleting. Order=" +
                    (order == null ? (Guid?)null : order.Id) +
                    ", Payment=" +
                    (paymentItem == null ? (Guid?)null : paymentItem.Id));
            }

            /// <summary>
            /// Like their interactive counterparts, the silent return and cancel callbacks only
            /// write a log line.
            /// </summary>
            public void ReturnPaymentSilently(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IPaymentDataContext context)
            {
                Log("ReturnPaymentSilently. Order=" + orderId +
                    ", Payment=" + paymentId +
                    ", Transaction=" + transactionId +
                    ", Sum=" + sum);
            }

            public void EmergencyCancelPaymentSilently(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                Guid transactionId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IPaymentDataContext context)
            {
                Log("EmergencyCancelPaymentSilently. Order=" + orderId +
                    ", Payment=" + paymentId +
                    ", Transaction=" + transactionId +
                    ", Sum=" + sum);
            }

            /// <summary>
            /// Only logs; a null orderId is written as empty.
            /// </summary>
            public void ReturnPaymentWithoutOrder(
                decimal sum,
                Guid? orderId,
                Guid paymentId,
                IPointOfSale pointOfSale,
                IUser cashier,
                IReceiptPrinter printer,
                IViewManager viewManager)
            {
                Log("ReturnPaymentWithoutOrder. Order=" + orderId +
                    ", Payment=" + paymentId +
                    ", Sum=" + sum);
            }
        }
    }
}
