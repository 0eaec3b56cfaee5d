/*
 * Reads the amount, order number and payment number from command-line arguments, checks them, and
 * opens a PaymentWindow as the main window. On any problem it shows an error box and shuts down
 * with exit code 1. Any exception thrown along the way is shown and also ends with exit code 1.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PaymentWpfDemo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Starting at zero means a missing --total-sum is caught by the positive-amount check
            // below.
            decimal totalSum = 0m;
            string? orderId = null;
            string? paymentId = null;

            // Prefixes match case-insensitively, unknown arguments are ignored, and a repeated key
            // keeps its last value.
            foreach (var arg in e.Args)
            {
                if (arg.StartsWith("--total-sum=", StringComparison.OrdinalIgnoreCase))
                {
                    var raw = arg.Substring("--total-sum=".Length);
                    // Strips surrounding quotes the caller may pass through, so "12.5" becomes
                    // 12.5.
                    raw = raw.Trim('"');

                    // With invariant culture, "1,250.50" parses as 1250.50 because the comma is a
                    // group separator. A negative value parses here and is rejected later.
                    if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out totalSum))
                    {
                        MessageBox.Show("total-sum noto'g'ri.", "Payment", MessageBoxButton.OK, MessageBoxImage.Error);
                        Shutdown(1);
                        return;
                    }
                }
                else if (arg.StartsWith("--order-id=", StringComparison.OrdinalIgnoreCase))
                {
                    orderId = arg.Substring("--order-id=".Length);
                    orderId = orderId.Trim('"');
                }
                else if (arg.StartsWith("--payment-id=", StringComparison.OrdinalIgnoreCase))
                {
                    paymentId = arg.Substring("--payment-id=".Length);
                    paymentId = paymentId.Trim('"');
                }
            }

            // Rejects zero and negative amounts, such as "-5".
            if (totalSum <= 0)
            {
                MessageBox.Show("total-sum berilmagan.", "Payment", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            if (string.IsNullOrWhiteSpace(orderId))
            {
                MessageBox.Show("order-id berilmagan.", "Payment", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            if (string.IsNullOrWhiteSpace(paymentId))
            {
                MessageBox.Show("payment-id berilmagan.", "Payment", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Both IDs are non-blank here, though they may still contain inner spaces.
            var win = new PaymentWindow(totalSum, orderId, paymentId);
            MainWindow = win;
            win.Show();
        }
        catch (Exception ex)
        {
            // ToString includes the exception type and stack trace, not just the message.
            MessageBox.Show(ex.ToString(), "Payment Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
