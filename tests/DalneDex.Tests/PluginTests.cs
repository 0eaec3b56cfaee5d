/*
 * Tests DalneDex in-process against HostOperationService, doing the host's part by setting
 * PluginContext.Operations before each plug-in is created. xUnit builds a new class instance for
 * each test, so each test gets a fresh service with an empty list of payment systems. The
 * plug-in's log file persists across tests and runs. Tests that must not see older entries
 * therefore note its length first and read only what was appended after it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Resto.Front.Api;
using Xunit;

// PluginContext.Operations is static, as in the host, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalneDex.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Fresh for every test, so PaymentSystems[0] is always the processor registered by that
        /// test's plug-in.
        /// </summary>
        private readonly HostOperationService operations = new HostOperationService();

        private static long LogLength()
        {
            // A missing log counts as length 0, so LogSince then reads the file from its start.
            return File.Exists(DalneDex.LogFilePath) ? new FileInfo(DalneDex.LogFilePath).Length : 0;
        }

        private static string LogSince(long start)
        {
            using (FileStream stream = File.OpenRead(DalneDex.LogFilePath))
            {
                // Skips what was there before; if the log was 500 bytes at start, only bytes 500
                // onward are read.
                stream.Position = start;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private IPaymentProcessor LoadProcessor()
        {
            PluginContext.Operations = operations;
            // The plug-in is not kept. Its registration stays in the service's list, which is all
            // these tests need.
            new DalneDex();
            return operations.PaymentSystems[0];
        }

        [Fact]
        public void LoadRegistersSolvilioAndDisposeEndsIt()
        {
            PluginContext.Operations = operations;

            DalneDex plugin = new DalneDex();

            // Assert.Single fails on zero or on two or more entries, and returns the single one.
            IPaymentProcessor processor = Assert.Single(operations.PaymentSystems);
            Assert.Equal("Solvilio", processor.PaymentSystemKey);
            Assert.Equal("Palm", processor.PaymentSystemName);

            plugin.Dispose();

            Assert.Empty(operations.PaymentSystems);
        }

        [Fact]
        public void LoadWithoutHostLogsAndRethrows()
        {
            PluginContext.Operations = null;
            long start = LogLength();

            // With no operation service, the constructor must let the NullReferenceException out,
            // and log it first.
            Assert.Throws<NullReferenceException>(() => new DalneDex());

            Assert.Contains("[ERROR] PLUGIN CONSTRUCTOR ERROR: System.NullReferenceException", LogSince(start));
        }

        [Fact]
        public void PayChecksItsInputsBeforeLaunching()
        {
            IPaymentProcessor processor = LoadProcessor();
            HostOrder order = new HostOrder { Id = Guid.NewGuid() };
            HostPaymentItem item = new HostPaymentItem { Id = Guid.NewGuid() };
            long start = LogLength();

            // Assert.Throws<Exception> matches the exact type only, so a subclass such as
            // ArgumentNullException would fail here.
            Exception noOrder = Assert.Throws<Exception>(() =>
                processor.Pay(10m, null, item, Guid.NewGuid(), null, null, operations, null, null, null));
            Exception noItem = Assert.Throws<Exception>(() =>
                processor.Pay(10m, order, null, Guid.NewGuid(), null, null, operations, null, null, null));

            Assert.Equal("IOrder order NULL.", noOrder.Message);
            Assert.Equal("IPaymentItem NULL.", noItem.Message);
            // No path was looked up, so both null checks run before the program is searched for.
            Assert.DoesNotContain("EXE PATH", LogSince(start));

            // This folder holds DalneDex.dll but no PaymentWpfDemo.exe.
            FileNotFoundException missing = Assert.Throws<FileNotFoundException>(() =>
                processor.Pay(10m, order, item, Guid.NewGuid(), null, null, operations, null, null, null));

            // The test folder has the plug-in but not the window program, so the third call gets
            // past the checks and fails on the missing file.
            Assert.EndsWith("PaymentWpfDemo.exe", missing.FileName);
            Assert.Contains("PaymentWpfDemo.exe NOT FOUND.", LogSince(start));
            // A missing program must stop Pay before any launch is logged.
            Assert.DoesNotContain("START PAYMENT EXE", LogSince(start));
        }

        [Fact]
        public void OtherCallbacksLogAndReturn()
        {
            IPaymentProcessor processor = LoadProcessor();
            Guid order = Guid.NewGuid();
            Guid payment = Guid.NewGuid();
            Guid transaction = Guid.NewGuid();
            HostOrder hostOrder = new HostOrder { Id = order };
            HostPaymentItem hostItem = new HostPaymentItem { Id = payment };
            // Guids concatenate in their default hyphenated form, matching what the plug-in is
            // expected to write.
            string ids = "Order=" + order + ", Payment=" + payment;

            processor.ReturnPayment(1500m, order, payment, transaction, null, null, null, null, null);
            processor.ReturnPaymentSilently(1500m, order, payment, transaction, null, null, null, null);
            // A null order id must leave nothing between "Order=" and the comma.
            processor.ReturnPaymentWithoutOrder(1500m, null, payment, null, null, null, null);
            processor.EmergencyCancelPayment(1500m, order, payment, transaction, null, null, null, null, null);
            processor.EmergencyCancelPaymentSilently(1500m, order, payment, transaction, null, null, null, null);
            processor.CollectData(order, payment, null, null, null, null);
            processor.OnPaymentAdded(hostOrder, hostItem, null, operations, null, null, null);
            processor.OnPaymentDeleting(hostOrder, hostItem, null, operations, null, null, null);

            string log = File.ReadAllText(DalneDex.LogFilePath);
            Assert.Contains("[INFO] ReturnPayment. " + ids + ", Transaction=" + transaction + ", Sum=1500", log);
            Assert.Contains("[INFO] ReturnPaymentSilently. " + ids + ", Transaction=" + transaction + ", Sum=1500", log);
            Assert.Contains("[INFO] ReturnPaymentWithoutOrder. Order=, Payment=" + payment + ", Sum=1500", log);
            // Unlike the silent variant, this line is matched without a sum.
            Assert.Contains("[INFO] EmergencyCancelPayment. " + ids + ", Transaction=" + transaction, log);
            Assert.Contains("[INFO] EmergencyCancelPaymentSilently. " + ids + ", Transaction=" + transaction + ", Sum=1500", log);
            Assert.Contains("[INFO] CollectData. " + ids, log);
            Assert.Contains("[INFO] OnPaymentAdded. " + ids, log);
            Assert.Contains("[INFO] OnPaymentDeleting. " + ids, log);

            // Editing is allowed, silent payment is refused, and a silent attempt anyway must
            // throw NotSupportedException.
            Assert.True(processor.OnPreliminaryPaymentEditing(hostOrder, hostItem, null, operations, null, null, null));
            Assert.False(processor.CanPaySilently(1500m, order, payment, null));
            Assert.Throws<NotSupportedException>(() =>
                processor.PaySilently(1500m, hostOrder, hostItem, transaction, null, null, null, null));
        }

        [Fact]
        public void LogWritesTimeLevelAndMessage()
        {
            // A new Guid in each message makes the matching line unique to this run, even though
            // the log keeps earlier entries.
            string error = "error " + Guid.NewGuid();
            string info = "info " + Guid.NewGuid();

            // Passing true marks the entry ERROR; leaving the flag out gives INFO.
            DalneDex.Log(error, true);
            DalneDex.Log(info);

            string log = File.ReadAllText(DalneDex.LogFilePath);
            // Expects a bracketed timestamp with milliseconds, for example [2000-01-31
            // 13:05:09.042], at the start of the line.
            string time = @"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}\] ";
            // Multiline makes ^ and $ match at each line. "\r?$" accepts CRLF line ends and still
            // requires the message to end the entry.
            Assert.Matches(new Regex(time + @"\[ERROR\] " + error + "\r?$", RegexOptions.Multiline), log);
            Assert.Matches(new Regex(time + @"\[INFO\] " + info + "\r?$", RegexOptions.Multiline), log);
        }
    }
}
