using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace DalneDex.Tests
{
    /// <summary>
    /// Runs the example as a person would, with the outcome typed into the stand-in window.
    /// </summary>
    public class PayThroughExampleTests
    {
        /// <summary>
        /// Worked out once, when the class is first used, and shared by every test that runs the
        /// example.
        /// </summary>
        private static readonly string ExampleDirectory = FindExampleDirectory();

        private static string FindExampleDirectory()
        {
            // tests/DalneDex.Tests/bin/<configuration>/net48 -> DalneDex/example/bin/<configuration>/net48
            DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Five parents up from tests/DalneDex.Tests/bin/Debug/net48 is the folder that holds
            // both tests and DalneDex.
            DirectoryInfo root = output.Parent.Parent.Parent.Parent.Parent;
            // Reuses the test's own configuration and framework folder names, so a Release test
            // run uses the Release example.
            return Path.Combine(root.FullName, "DalneDex", "example", "bin", output.Parent.Name, output.Name);
        }

        private static int RunExample(string outcome, out string output)
        {
            // UseShellExecute must be false for the standard streams to be redirected; standard
            // error is not redirected.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(ExampleDirectory, "DalneDex.Example.exe"),
                Arguments = "1250.50",
                WorkingDirectory = ExampleDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(startInfo))
            {
                process.StandardInput.WriteLine(outcome);
                // Closing input after the single line makes any later ReadLine on it return null
                // instead of waiting forever.
                process.StandardInput.Close();
                // Output is drained while the process runs, so a child that writes more than the
                // pipe holds cannot block and make WaitForExit time out.
                Task<string> reader = process.StandardOutput.ReadToEndAsync();

                // A payment that never ends is killed, so its test fails instead of hanging.
                if (!process.WaitForExit(60000))
                    process.Kill();

                // Blocks until the child's output stream closes, which gives the whole text even
                // after a Kill.
                output = reader.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void ExitZeroIsPaidWithSumAndIds()
        {
            string output;
            int exitCode = RunExample("0", out output);

            Assert.Equal(0, exitCode);
            Assert.Contains("Solvilio / Palm", output);
            Assert.Contains("--total-sum=1250.50", output);
            Assert.EndsWith("Paid", output.Trim());

            // Takes the 36-character lowercase GUID that follows each flag, so the log line can be
            // matched exactly.
            string orderId = Regex.Match(output, "--order-id=([0-9a-f-]{36})").Groups[1].Value;
            string paymentId = Regex.Match(output, "--payment-id=([0-9a-f-]{36})").Groups[1].Value;
            string log = File.ReadAllText(Path.Combine(ExampleDirectory, "pluginpayment.log"));
            Assert.Contains(
                "START PAYMENT EXE. TotalSum=1250.50, OrderId=" + orderId + ", PaymentId=" + paymentId,
                log);
            Assert.Contains("PaymentWpfDemo.exe RESULT = SUCCESS.", log);
        }

        /// <summary>
        /// Exit 2 with no text and exit 7 each get a fixed message; text typed after the code is
        /// shown as given.
        /// </summary>
        [Theory]
        [InlineData("2", "To'lov bekor qilindi.")]
        [InlineData("1 Karta rad etildi", "Karta rad etildi")]
        [InlineData("7", "PaymentWpfDemo.exe xato bilan tugadi.")]
        public void OtherExitCodesFailWithTheirMessage(string outcome, string message)
        {
            string output;
            int exitCode = RunExample(outcome, out output);

            Assert.Equal(1, exitCode);
            // Splitting on '\n' and trimming each line drops the '\r' of Windows line ends.
            string[] lines = output.Trim().Split('\n');
            Assert.Equal(message, lines[lines.Length - 1].Trim());
        }

        [Fact]
        public void MessageLargerThanThePipeStillEndsThePayment()
        {
            // 100000 characters is far more than a pipe buffer, so the payment only finishes if
            // the window's message is read while it runs.
            string message = new string('x', 100000);
            string output;
            int exitCode = RunExample("1 " + message, out output);

            Assert.Equal(1, exitCode);
            Assert.EndsWith(message, output.Trim(), StringComparison.Ordinal);
        }
    }
}
