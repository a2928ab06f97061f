/*
 * Animates trailing dots after a status message through a callback, using a 500 ms
 * DispatcherTimer. Start sets the base text and starts ticking; each tick appends zero to three
 * dots; Stop halts the timer, resets the count and restores the plain text.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace TaldaTra.Helpers
{
    public class EllipsisAnimator
    {
        private readonly Action<string> _updateStatusMessage;
        private readonly DispatcherTimer _ellipsisTimer;
        private int _ellipsisIndex;
        private string _baseStatusMessage;

        public EllipsisAnimator(Action<string> updateStatusMessage)
        {
            _ellipsisIndex = 0;
            _baseStatusMessage = string.Empty;
            _updateStatusMessage = updateStatusMessage;

            _ellipsisTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _ellipsisTimer.Tick += UpdateEllipsis;
        }

        public void Start(string baseStatusMessage)
        {
            _baseStatusMessage = baseStatusMessage;
            _ellipsisTimer.Start();
        }

        public void Stop()
        {
            _ellipsisTimer.Stop();
            _ellipsisIndex = 0;
            _updateStatusMessage(_baseStatusMessage); // Reset to base without ellipsis
        }

        private void UpdateEllipsis(object sender, EventArgs e)
        {
            // The index cycles 1, 2, 3, 0, so the first tick after construction or Stop shows one
            // dot and every fourth tick shows none.
            _ellipsisIndex = (_ellipsisIndex + 1) % 4; // 0, 1, 2, 3
            string ellipsis = new string('.', _ellipsisIndex); // Generates "", ".", "..", or "..."
            _updateStatusMessage(_baseStatusMessage + ellipsis);
        }
    }
}
