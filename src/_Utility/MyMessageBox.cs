/*
 * Shows the two modal error boxes of the views: any exception's message with the class and method
 * it came from, under an Error icon, or a gateway error's message under a Warning icon.
 */
using System;
using System.Windows;

namespace ClientDealer._Utility {
    /// <summary>
    /// The error message boxes of the views.
    /// </summary>
    internal static class MyMessageBox {
        public static void Show(string message, string className, string methodName) {
            MessageBox.Show(
                $"Si è verificato un errore ({className}.{methodName}).{Environment.NewLine}{message}",
                "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Show(myWebExceptions e) {
            MessageBox.Show(
                $"Il servizio ha risposto con un errore.{Environment.NewLine}{e.Message}",
                "Errore servizio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
