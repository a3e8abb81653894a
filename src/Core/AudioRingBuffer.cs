/*
 * A fixed-size circular store of float samples behind one lock, so the capture thread can write
 * while other threads read. Besides the wrapping write position, it keeps a running count of
 * samples written, which gives each sample an absolute index. ReadFrom turns an absolute index
 * into a copy of what is still held, and ReadLast copies the newest samples.
 */
namespace VoxLocal.Core;

/// <summary>
/// Tampon circulaire mono 16 kHz, thread-safe (capture vs async ASR/VAD).
/// Index absolus cumulés : les lectures peuvent partir d'une position absolue.
/// </summary>
public sealed class AudioRingBuffer
{
    private readonly float[] _data;
    private readonly object _gate = new();
    private int _writePos;
    /// <summary>
    /// Absolute count that keeps growing past the capacity; only Clear resets it.
    /// </summary>
    private long _totalWritten;

    public AudioRingBuffer(int capacity)
    {
        _data = new float[capacity];
    }

    public int Capacity => _data.Length;

    /// <summary>Nombre total de samples écrits depuis le dernier <see cref="Clear"/> (absolu).</summary>
    public long TotalWritten
    {
        get { lock (_gate) return _totalWritten; }
    }

    public void Write(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            // Ne conserver que les derniers Capacity samples.
            if (samples.Length >= _data.Length)
            {
                int discarded = _data.Length;
                int total = samples.Length;
                samples = samples.Slice(total - discarded, total - (total - discarded));
                _writePos = 0;
                _totalWritten += total - discarded;
            }

            // Copies in up to two parts: first to the end of the array, then wrapping to the
            // start. With capacity 10, position 8 and 5 samples, 2 go to slots 8–9 and 3 to slots
            // 0–2, and the position becomes 3.
            int first = Math.Min(samples.Length, _data.Length - _writePos);
            samples.Slice(0, first).CopyTo(_data.AsSpan(_writePos));
            int second = samples.Length - first;
            if (second > 0)
                samples.Slice(first, second).CopyTo(_data.AsSpan(0));
            _writePos = (_writePos + samples.Length) % _data.Length;
            _totalWritten += samples.Length;
        }
    }

    /// <summary>Les <paramref name="count"/> derniers samples dans l'ordre chronologique (copie).</summary>
    public float[] ReadLast(int count)
    {
        lock (_gate)
        {
            // Caps the request at both the number written and the capacity, so asking for 100
            // after 40 writes returns 40 samples.
            long stored = Math.Min(_totalWritten, _data.Length);
            count = (int)Math.Min(count, stored);
            var result = new float[count];
            CopyTailLocked(result, count);
            return result;
        }
    }

    /// <summary>
    /// Tout ce qui a été écrit depuis l'index absolu <paramref name="absoluteStart"/>,
    /// en n'incluant que ce qui est encore présent dans l'anneau.
    /// </summary>
    public float[] ReadFrom(long absoluteStart)
    {
        lock (_gate)
        {
            // With capacity 100 and 250 samples written, indices 150–249 remain. A start of 120 is
            // raised to 150, and a start past 250 returns an empty array.
            long oldestAvailable = Math.Max(0, _totalWritten - _data.Length);
            long start = Math.Clamp(absoluteStart, oldestAvailable, _totalWritten);
            int count = (int)(_totalWritten - start);
            var result = new float[count];
            CopyTailLocked(result, count);
            return result;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _writePos = 0;
            // The array is not zeroed: resetting the counters is enough, because reads never reach
            // back further than _totalWritten.
            _totalWritten = 0;
        }
    }

    /// <summary>Copie les <paramref name="count"/> derniers samples (ordre chronologique). Appelant sous verrou.</summary>
    private void CopyTailLocked(float[] destination, int count)
    {
        // The double modulo keeps the start index non-negative when count exceeds _writePos:
        // capacity 10, position 3 and count 5 give a start of 8.
        int start = ((_writePos - count) % _data.Length + _data.Length) % _data.Length;
        int first = Math.Min(count, _data.Length - start);
        _data.AsSpan(start, first).CopyTo(destination);
        if (count > first)
            _data.AsSpan(0, count - first).CopyTo(destination.AsSpan(first));
    }
}
