/*
 * Does the POS host's part and no more: sets the host stand-in as PluginContext.Operations,
 * creates DalneDex as the host does, shows the payment system it registered, pays the sum given as
 * the first argument (invariant culture) for a new order and payment item, prints "Paid" or the
 * exception's message, and disposes the plug-in. Exit code 0 when paid, 1 otherwise.
 */
using System;
using System.Globalization;
using Resto.Front.Api;

namespace DalneDex.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOperationService operations = new HostOperationService();
            PluginContext.Operations = operations;

            bool paid = false;

            using (DalneDex plugin = new DalneDex())
            {
                IPaymentProcessor processor = operations.PaymentSystems[0];
                Console.WriteLine(processor.PaymentSystemKey + " / " + processor.PaymentSystemName);

                try
                {
                    decimal sum = decimal.Parse(args[0], CultureInfo.InvariantCulture);

                    processor.Pay(
                        sum,
                        new HostOrder { Id = Guid.NewGuid() },
                        new HostPaymentItem { Id = Guid.NewGuid() },
                        Guid.NewGuid(),
                        null,
                        null,
                        operations,
                        null,
                        null,
                        null);

                    paid = true;
                    Console.WriteLine("Paid");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return paid ? 0 : 1;
        }
    }
}
