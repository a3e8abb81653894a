/*
 * The short start and end sounds of a dictation (Behavior.SoundFeedback): a rising then a falling
 * pair of sine tones, played on the default output through NAudio. A playback failure is logged
 * and never interrupts the dictation.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VoxLocal.Services;

public sealed class SoundService : IDisposable
{
    private readonly Logger _log;
    private readonly SettingsService _settings;
    private WaveOutEvent? _output;

    public SoundService(Logger log, SettingsService settings)
    {
        _log = log;
        _settings = settings;
    }

    public void PlayStart() => Play(660, 880);

    public void PlayEnd() => Play(880, 660);

    private void Play(double first, double second)
    {
        if (!_settings.Current.Behavior.SoundFeedback) return;
        try
        {
            var tones = new ConcatenatingSampleProvider(new[] { Tone(first), Tone(second) });
            // A new sound cuts the one still playing.
            _output?.Dispose();
            _output = new WaveOutEvent();
            _output.Init(tones);
            _output.Play();
        }
        catch (Exception ex) { _log.Warn("Son de dictée impossible", ex); }
    }

    public void Dispose()
    {
        _output?.Dispose();
        _output = null;
    }

    private static ISampleProvider Tone(double frequency)
        => new SignalGenerator(44100, 1) { Frequency = frequency, Gain = 0.15, Type = SignalGeneratorType.Sin }
            .Take(TimeSpan.FromMilliseconds(70));
}
