using Avalonia.Controls;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace LanvaTor.Helpers
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Fires once: the handler stops the timer, so Close is not called again.
        /// </summary>
        public static void CloseAfter(this Window window, TimeSpan delay)
        {
            // Create a DispatcherTimer to handle the delay
            var timer = new DispatcherTimer
            {
                Interval = delay
            };

            // Set the tick event handler
            timer.Tick += (sender, e) =>
            {
                window.Close();
                timer.Stop(); // Stop the timer after closing the window
            };

            // Start the timer
            timer.Start();
        }

        /// <summary>
        /// Closes the window after a specified delay asynchronously.
        /// </summary>
        /// <param name="window">The window to close.</param>
        /// <param name="delay">The delay before closing the window.</param>
        /// <param name="cancellationToken">Optional cancellation token to cancel the delay before closing.</param>
        public static async Task CloseAfterAsync(this Window window, TimeSpan delay, CancellationToken cancellationToken = default)
        {
            // Cancelling the token before the delay ends skips the close without raising an error.
            try
            {
                // Delay asynchronously
                await Task.Delay(delay, cancellationToken);

                // Ensure window is closed on the UI thread
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    window.Close();
                });
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
