/*
 * Stand-in for the WPF payment window (PaymentWpfDemo) where WPF cannot run. It prints the
 * arguments it got, then asks on its console for the outcome that the person at the kiosk gives,
 * one line "<exit code> [message]", writes the message (if any) to stderr and exits with that
 * code. A line that is not a code is asked again; a closed console exits 2, like closing the window.
 */
using System;

namespace PaymentWpfDemo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            foreach (string arg in args)
                Console.WriteLine(arg);

            while (true)
            {
                Console.WriteLine("Outcome: <exit code> [message]");
                string line = Console.ReadLine();

                if (line == null)
                    return 2;

                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                int exitCode;

                if (!int.TryParse(parts[0], out exitCode))
                    continue;

                if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
                    Console.Error.WriteLine(parts[1].Trim());

                return exitCode;
            }
        }
    }
}
