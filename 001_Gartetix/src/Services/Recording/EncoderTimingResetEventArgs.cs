using System;

namespace Gartetix.Services.Recording
{
    /// <summary>
    /// Event args for encoder timing reset notifications
    /// </summary>
    public sealed class EncoderTimingResetEventArgs : EventArgs
    {
        /// <summary>
        /// The new start time after the reset
        /// </summary>
        public DateTime NewStartTime { get; }

        /// <summary>
        /// Carries the start time that replaces the encoder's previous timing origin.
        /// </summary>
        public EncoderTimingResetEventArgs(DateTime newStartTime)
        {
            NewStartTime = newStartTime;
        }
    }
}
