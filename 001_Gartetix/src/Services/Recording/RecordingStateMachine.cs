/*
 * Holds the recording lifecycle state behind a lock and raises StateChanged after each change,
 * passing the previous state, the new state and an optional message. The named methods check the
 * AllowedTransitions table and throw on an illegal move. TryTransition also requires the current
 * state to be in a caller-given list and returns false instead of throwing. ForceState and
 * ResetToIdle skip the table entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gartetix.Core.Enums;

namespace Gartetix.Services.Recording
{
    public sealed class RecordingStateMachine : IRecordingStateMachine
    {
        /// <summary>
        /// Every state except Idle can drop to Idle, while Idle can only go to Preparing. A normal
        /// run is Idle→Preparing→Recording→Paused→Recording→Completing→Uploading→Idle. No entry
        /// lists CountingDown as a target, so only ForceState can enter it.
        /// </summary>
        private static readonly IReadOnlyDictionary<RecordingState, RecordingState[]> AllowedTransitions =
            new Dictionary<RecordingState, RecordingState[]>
            {
                [RecordingState.Idle] = new[] { RecordingState.Preparing },
                [RecordingState.Preparing] = new[] { RecordingState.Recording, RecordingState.Idle },
                [RecordingState.CountingDown] = new[] { RecordingState.Recording, RecordingState.Idle },
                [RecordingState.Recording] = new[] { RecordingState.Paused, RecordingState.Completing, RecordingState.Idle },
                [RecordingState.Paused] = new[] { RecordingState.Recording, RecordingState.Completing, RecordingState.Idle },
                [RecordingState.Completing] = new[] { RecordingState.Uploading, RecordingState.Idle },
                [RecordingState.Uploading] = new[] { RecordingState.Idle }
            };

        /// <summary>
        /// Guards only _state. Events are raised after the lock is released.
        /// </summary>
        private readonly object _sync = new();
        private RecordingState _state;

        public event EventHandler<RecordingStateChangedEventArgs>? StateChanged;

        /// <summary>
        /// A locked read. IsRecording goes through it, but the value may be stale as soon as the
        /// lock is released.
        /// </summary>
        public RecordingState State
        {
            get
            {
                lock (_sync)
                {
                    return _state;
                }
            }
        }

        public bool IsRecording => State == RecordingState.Recording;

        public void BeginPreparing(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Preparing, statusMessage);
        }

        public void BeginRecording(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Recording, statusMessage);
        }

        public void Pause(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Paused, statusMessage);
        }

        /// <summary>
        /// Has the same target as BeginRecording, and is legal from Paused, Preparing or
        /// CountingDown.
        /// </summary>
        public void Resume(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Recording, statusMessage);
        }

        public void BeginCompleting(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Completing, statusMessage);
        }

        public void BeginUploading(string? statusMessage = null)
        {
            TransitionTo(RecordingState.Uploading, statusMessage);
        }

        /// <summary>
        /// Uses ForceState, so it succeeds from any state and raises StateChanged even when the
        /// state is already Idle (Idle→Idle).
        /// </summary>
        public void ResetToIdle(string? statusMessage = null)
        {
            ForceState(RecordingState.Idle, statusMessage);
        }

        /// <summary>
        /// No legality check is made. Any state can be set, and the event fires even when the state
        /// does not change.
        /// </summary>
        public void ForceState(RecordingState targetState, string? statusMessage = null)
        {
            RecordingState previousState;

            lock (_sync)
            {
                previousState = _state;
                _state = targetState;
            }

            // Handlers run outside the lock, so by the time a handler runs, State may already have
            // moved on.
            StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(previousState, targetState, statusMessage));
        }

        /// <summary>
        /// Move to <paramref name="targetState"/> only if the current state is one of
        /// <paramref name="allowedFrom"/> AND the legal transitions map allows it.
        /// Returns <c>true</c> on a state change, <c>false</c> if the precondition or
        /// transition legality failed (i.e. a no-op).
        /// </summary>
        public bool TryTransition(
            RecordingState targetState,
            RecordingState[] allowedFrom,
            string? statusMessage = null)
        {
            RecordingState previousState;

            lock (_sync)
            {
                previousState = _state;
                // Both checks must pass. For example, with allowedFrom {Recording}, current state
                // Paused and target Completing, the table allows the move but the precondition
                // fails, so the method returns false, changes nothing and raises no event.
                if (Array.IndexOf(allowedFrom, previousState) < 0 || !IsLegal(previousState, targetState))
                {
                    return false;
                }

                _state = targetState;
            }

            StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(previousState, targetState, statusMessage));
            return true;
        }

        /// <summary>
        /// Returns false for a source state with no table entry.
        /// </summary>
        public static bool IsLegal(RecordingState from, RecordingState to)
        {
            return AllowedTransitions.TryGetValue(from, out var allowed) && allowed.Contains(to);
        }

        private void TransitionTo(RecordingState targetState, string? statusMessage)
        {
            RecordingState previousState;

            lock (_sync)
            {
                previousState = _state;

                // On an illegal move it throws before assigning, so the state is left unchanged
                // and no event is raised.
                if (!AllowedTransitions.TryGetValue(previousState, out var allowedTargets) ||
                    !allowedTargets.Contains(targetState))
                {
                    throw new InvalidOperationException(
                        $"Invalid recording state transition: {previousState} -> {targetState}");
                }

                _state = targetState;
            }

            StateChanged?.Invoke(this, new RecordingStateChangedEventArgs(previousState, targetState, statusMessage));
        }
    }
}
