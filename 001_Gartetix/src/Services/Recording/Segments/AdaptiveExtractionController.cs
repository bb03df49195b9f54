/*
 * Adjusts an integer limit within a fixed range based on how long each attempt took, returning the
 * new limit after every call. Successes feed an exponentially weighted average of durations. A
 * slow sample or average lowers the limit by one. Sustained fast results raise it by one. Failures
 * always lower it.
 */
using System;

namespace Gartetix.Services.Recording.Segments;

internal sealed class AdaptiveExtractionController
{
    private readonly int _minLimit;
    private readonly int _maxLimit;
    private readonly double _slowThresholdMs;
    private readonly double _fastThresholdMs;

    private int _currentLimit;
    private int _successStreak;
    private double _ewmaMs;

    public AdaptiveExtractionController(
        int minLimit,
        int maxLimit,
        int initialLimit,
        double slowThresholdMs,
        double fastThresholdMs)
    {
        _minLimit = Math.Max(1, minLimit);
        // Min is forced to at least 1 and max to at least min, so the clamp below never gets an
        // inverted range.
        _maxLimit = Math.Max(_minLimit, maxLimit);
        _currentLimit = Math.Clamp(initialLimit, _minLimit, _maxLimit);
        _slowThresholdMs = slowThresholdMs;
        _fastThresholdMs = fastThresholdMs;
    }

    public int RecordSuccess(double durationMs)
    {
        _successStreak++;
        // The average starts at 0, so the first sample seeds it directly; after that, 100 ms
        // average and a 200 ms sample give 0.8*100 + 0.2*200 = 120 ms.
        _ewmaMs = _ewmaMs <= 0 ? durationMs : (0.8 * _ewmaMs + 0.2 * durationMs);

        // Once the limit sits at the minimum, a slow result falls through to the fast check
        // instead of returning here.
        if ((durationMs > _slowThresholdMs || _ewmaMs > _slowThresholdMs) && _currentLimit > _minLimit)
        {
            _currentLimit--;
            _successStreak = 0;
            return _currentLimit;
        }

        if (durationMs < _fastThresholdMs &&
            _ewmaMs < _fastThresholdMs &&
            _currentLimit < _maxLimit &&
            (_successStreak % 12) == 0)
        {
            _currentLimit++;
        }

        return _currentLimit;
    }

    public int RecordFailure(double durationMs)
    {
        _successStreak = 0;
        if (_currentLimit > _minLimit)
        {
            _currentLimit--;
        }

        return _currentLimit;
    }
}
