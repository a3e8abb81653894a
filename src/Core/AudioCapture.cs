/*
 * Captures microphone audio through WASAPI in shared mode and turns it into 16 kHz mono float
 * samples. Each capture callback pushes raw bytes into a BufferedWaveProvider, then drains a
 * conversion pipeline (float, channel averaging, resampling) in chunks of up to one second. Each
 * chunk is gain-adjusted, fed to the 100 ms RMS meter, written to the 60-second ring and passed to
 * SamplesAvailable. Start calls Stop first, so a new device replaces the old one. The instance
 * owns the device it is given and disposes it on Stop or on a failed Start. The callback reads
 * shared fields into locals because Stop may run on another thread.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Capture micro WASAPI shared (≈32 ms) → Float32 mono → rééchantillonnage 16 kHz.
/// Reconfigurable sur un autre device sans redémarrer l'app.
/// Le tampon anneau conserve les 60 dernières secondes.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    public const int TargetSampleRate = 16000;
    private const int RingSeconds = 60;
    /// <summary>
    /// 1600 samples at 16 kHz.
    /// </summary>
    private const int RmsWindowSamples = TargetSampleRate / 10; // 100 ms
    private const int CaptureBufferMs = 32;

    // AGC adaptatif : porte le pic de parole vers une amplitude exploitable par
    // le VAD/ASR sans saturer. Le gain suit le pic récent de signal réel (> plancher de
    // bruit) — pas les silences — et reste borné par AgcMaxGain.
    private const float AgcTargetPeak = 0.4f;
    /// <summary>
    /// With the 0.4 target, the 15 cap is reached once the envelope falls to about 0.027. Below
    /// 0.006 the gain stops adapting and keeps its last value.
    /// </summary>
    private const float AgcMaxGain = 15f;
    private const float AgcNoiseFloor = 0.006f;

    private readonly Logger _log;
    /// <summary>
    /// The gain starts at 3 before any speech is seen. It is volatile so that readers of
    /// CurrentAgcGain outside the capture thread see recent values.
    /// </summary>
    private volatile float _agcGain = 3f;
    private float _agcEnvelope;
    private WasapiCapture? _capture;
    private MMDevice? _device;
    private BufferedWaveProvider? _buffered;
    private ISampleProvider? _pipeline;
    /// <summary>
    /// Holds one second at 16 kHz and is reused on every read. SamplesAvailable handlers get an
    /// array that the next chunk overwrites, so they must copy any samples they keep.
    /// </summary>
    private readonly float[] _readBuffer = new float[TargetSampleRate];

    /// <summary>
    /// Circular store of the squares of the last 1600 samples; _rmsSum is their running total.
    /// </summary>
    private readonly float[] _rmsWindow = new float[RmsWindowSamples];
    private int _rmsIndex;
    private double _rmsSum;
    private volatile float _rms;

    public AudioCapture(Logger log) => _log = log;

    /// <summary>Tampon anneau des samples 16 kHz mono reçus.</summary>
    public AudioRingBuffer Ring { get; } = new(TargetSampleRate * RingSeconds);

    /// <summary>Niveau RMS glissant (0–1) sur les 100 dernières ms.</summary>
    public float RmsLevel => _rms;

    /// <summary>Gain AGC courant.</summary>
    public float CurrentAgcGain => _agcGain;

    public bool IsCapturing { get; private set; }
    public string? CurrentDeviceId { get; private set; }

    /// <summary>Appel avec chaque lot de samples reçu (thread capture audio).</summary>
    public event Action<float[], int>? SamplesAvailable;

    /// <summary>Flux audio interrompu de façon inattendue (micro débranché / exclusif par une autre app).</summary>
    public event Action<Exception?>? CaptureStopped;

    public void Start(MMDevice device)
    {
        // Releases any running capture and its device first, so calling Start again switches
        // devices.
        Stop();

        // Construit le flux complet AVANT de s'inscrire aux événements : toute
        // exception à mi-chaîne doit libérer la capture et le device, sinon chaque
        // bascule de micro échouée fuit un MMDevice.
        WasapiCapture capture;
        try
        {
            capture = new WasapiCapture(device, false, CaptureBufferMs)
            {
                // Shared : coexiste avec les autres applications utilisant le micro.
                ShareMode = AudioClientShareMode.Shared,
            };
        }
        catch
        {
            // A capture that cannot even be created still releases the device it was given.
            try { device.Dispose(); } catch { }
            throw;
        }
        try
        {
            WaveFormat native = capture.WaveFormat;
            // Buffers five seconds of native-format backlog; when it is full, new bytes are
            // dropped rather than blocking. ReadFully=false makes Read return 0 once the buffer is
            // drained, which ends the loop in OnDataAvailable.
            _buffered = new BufferedWaveProvider(native)
            {
                ReadFully = false,
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(5),
            };
            // Order of steps: convert to floats, average channels to mono, then resample, so the
            // resampler only handles one channel.
            ISampleProvider pipeline = _buffered.ToSampleProvider();
            if (native.Channels > 1)
                pipeline = new AnyToMonoSampleProvider(pipeline);
            if (pipeline.WaveFormat.SampleRate != TargetSampleRate)
                pipeline = new WdlResamplingSampleProvider(pipeline, TargetSampleRate);
            _pipeline = pipeline;

            // Handlers are attached only after every pipeline step has succeeded. If
            // StartRecording throws, the catch detaches them again.
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            capture.StartRecording();
        }
        catch
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            try { capture.Dispose(); } catch { }
            // On failure the device passed in is disposed too, so a caller must not reuse it after
            // an exception.
            try { device.Dispose(); } catch { }
            _buffered = null;
            _pipeline = null;
            throw;
        }

        // From here the instance owns both capture and device, and Stop disposes both.
        _capture = capture;
        _device = device;
        IsCapturing = true;
        CurrentDeviceId = device.ID;
        _log.Info($"Capture démarrée : {device.FriendlyName} " +
                  $"({_buffered.WaveFormat.SampleRate} Hz, " +
                  $"{_buffered.WaveFormat.Channels} canaux, " +
                  $"{_buffered.WaveFormat.Encoding}) → 16 kHz mono");
    }

    public void Stop()
    {
        // A null capture means nothing is running, so repeated calls from Start and Dispose do
        // nothing.
        WasapiCapture? capture = _capture;
        if (capture is null) return;

        // Capturer puis effacer les champs AVANT l'arrêt : l'état reste cohérent
        // même si l'arrêt de l'enregistrement échoue.
        MMDevice? device = _device;
        _capture = null;
        _device = null;
        IsCapturing = false;
        CurrentDeviceId = null;

        try
        {
            capture.DataAvailable -= OnDataAvailable;
            capture.RecordingStopped -= OnRecordingStopped;
            capture.StopRecording();
        }
        catch (Exception ex)
        {
            _log.Warn("Arrêt de capture", ex);
        }
        finally
        {
            try { capture.Dispose(); } catch { }
        }

        try { device?.Dispose(); } catch { }
        _buffered = null;
        _pipeline = null;
        // Clears the meter so RmsLevel reads 0 after a stop instead of the last level.
        ResetRms();
        _log.Info("Capture arrêtée.");
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Snapshot local : Stop() (autre thread) peut effacer les champs à tout
        // moment ; on déréférence ici pour éviter une NullReferenceException.
        BufferedWaveProvider? buffered = _buffered;
        ISampleProvider? pipeline = _pipeline;
        // A null field means Stop ran or Start failed, and the bytes from this callback are then
        // dropped.
        if (buffered is null || pipeline is null) return;

        buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
        // Keeps reading until the pipeline returns 0, in chunks of at most 16000 samples.
        while (true)
        {
            int read = pipeline.Read(_readBuffer, 0, _readBuffer.Length);
            if (read <= 0) break;
            // Gain is applied before metering and storage, so RmsLevel, the ring and subscribers
            // all see the amplified signal.
            ApplyAgc(_readBuffer, read);
            UpdateRms(_readBuffer, read);
            Ring.Write(_readBuffer.AsSpan(0, read));
            SamplesAvailable?.Invoke(_readBuffer, read);
        }
    }

    /// <summary>Amplifie le lot par le gain adaptatif partagé par tous les modes (PTT/VAD).</summary>
    private void ApplyAgc(float[] buffer, int count)
    {
        float peak = 0f;
        for (int i = 0; i < count; i++)
        {
            float a = Math.Abs(buffer[i]);
            if (a > peak) peak = a;
        }

        // Décroissance lente de l'enveloppe : le silence ne coupe pas immédiatement
        // la trace de parole (syllabes plus faibles / pauses courtes).
        _agcEnvelope = Math.Max(peak, _agcEnvelope * 0.98f);

        // Suit le pic de signal récent (pas les silences) : parole forte → gain bas,
        // parole faible → gain soutenu jusqu'au plafond.
        if (_agcEnvelope > AgcNoiseFloor)
        {
            // The envelope decays by 2% per chunk, not per sample. Example: an envelope of 0.1
            // gives a desired gain of 4, and from 3 the gain rises by a quarter of the gap to
            // 3.25. An envelope of 0.8 gives 0.5, which is clamped up to 1, so the desired gain is
            // never below unity.
            float desired = Math.Clamp(AgcTargetPeak / _agcEnvelope, 1f, AgcMaxGain);
            // Baisse vite quand la parole forcit, remonte plus lentement quand elle faiblit.
            float alpha = desired < _agcGain ? 0.5f : 0.25f;
            // A falling gain moves half the gap per chunk but a rising one only a quarter: going
            // from 10 toward 2, one chunk gives 6.
            _agcGain += (desired - _agcGain) * alpha;
        }

        float gain = _agcGain;
        // The multiply is skipped when the gain is within 0.01 of 1. Otherwise samples are scaled
        // and hard-clipped to [-1, 1].
        if (Math.Abs(gain - 1f) < 0.01f) return;
        for (int i = 0; i < count; i++)
            buffer[i] = Math.Clamp(buffer[i] * gain, -1f, 1f);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Stop detaches this handler before stopping, so only a stream that ends on its own gets
        // here. A null exception is still passed on through CaptureStopped.
        IsCapturing = false;
        if (e.Exception is null)
            _log.Warn("Capture arrêtée par le système.");
        else
            _log.Error("Capture interrompue", e.Exception);
        CaptureStopped?.Invoke(e.Exception);
    }

    private void UpdateRms(float[] buffer, int count)
    {
        for (int i = 0; i < count; i++)
        {
            float sq = buffer[i] * buffer[i];
            // Running sum: add the new square and subtract the one leaving the window, so each
            // sample costs a constant amount of work.
            _rmsSum += sq - _rmsWindow[_rmsIndex];
            _rmsWindow[_rmsIndex] = sq;
            _rmsIndex = (_rmsIndex + 1) % RmsWindowSamples;
        }
        // La soustraction flottante peut laisser une dérive négative microscopique.
        if (_rmsSum < 0) _rmsSum = 0;
        // The divisor is always 1600, so for 100 ms after a reset the level reads low while the
        // window still holds zeros. A steady 0.5 amplitude settles at 0.5.
        _rms = (float)Math.Sqrt(_rmsSum / RmsWindowSamples);
    }

    private void ResetRms()
    {
        Array.Clear(_rmsWindow);
        _rmsIndex = 0;
        _rmsSum = 0;
        _rms = 0;
    }

    public void Dispose() => Stop();
}

/// <summary>Mono : moyenne des canaux.</summary>
internal sealed class AnyToMonoSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    /// <summary>
    /// Grown on demand and kept, so steady read sizes allocate only once.
    /// </summary>
    private float[] _sourceBuffer = Array.Empty<float>();

    public AnyToMonoSampleProvider(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // The source works in interleaved floats, so 16000 mono samples from a stereo source means
        // a request for 32000.
        int required = count * _channels;
        if (_sourceBuffer.Length < required)
            _sourceBuffer = new float[required];

        // Converts the float count returned by the source back into frames.
        int read = _source.Read(_sourceBuffer, 0, required) / _channels;
        for (int n = 0; n < read; n++)
        {
            float sum = 0;
            int baseIndex = n * _channels;
            for (int c = 0; c < _channels; c++)
                sum += _sourceBuffer[baseIndex + c];
            // Each output sample is the plain average of one frame: left 0.2 and right 0.6 give
            // 0.4.
            buffer[offset + n] = sum / _channels;
        }
        return read;
    }
}
