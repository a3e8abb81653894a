/*
 * STAND-IN for the sherpa-onnx .NET binding (offline recognizer and Silero voice-activity
 * detector), which is not served here. It keeps only the members VoxLocal calls. The detector
 * finds speech by the energy of each window of samples; the recognizer checks that the model files
 * it is given exist and turns each voiced run of the audio into one token of the model's
 * tokens.txt, chosen by the run's length. It recognizes no real words.
 */
namespace SherpaOnnx;

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public int Debug { get; set; }
}

public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; } = new();
    public FeatureConfig FeatConfig { get; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    internal int SampleRate = 16000;

    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        SampleRate = sampleRate;
        Samples.AddRange(samples);
    }

    /// <summary>
    /// Dispose does nothing here, as in the recognizer and the detector, while the real binding's
    /// classes free their native sherpa-onnx objects.
    /// </summary>
    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    private readonly string[] _tokens;

    /// <summary>
    /// The real recognizer loads and runs these model files, but this one only checks that they
    /// exist and reads tokens.txt. NumThreads, Provider, ModelType, DecodingMethod and FeatConfig
    /// are ignored.
    /// </summary>
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var file in new[] { model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner, model.Tokens })
            if (!File.Exists(file)) throw new FileNotFoundException("Model file not found", file);
        // tokens.txt: one "<token> <id>" per line; the blank and special tokens are skipped.
        _tokens = File.ReadLines(model.Tokens)
            .Select(line => line.Split(' ')[0].Replace("▁", ""))
            .Where(t => t.Length > 0 && !t.StartsWith('<'))
            .ToArray();
        if (_tokens.Length == 0) throw new InvalidDataException("tokens.txt holds no token");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        var words = Vad.VoicedRuns(stream.Samples, stream.SampleRate, 0.02f)
            .Where(run => run.Length >= stream.SampleRate / 10)
            .Select(run => _tokens[run.Length / (stream.SampleRate / 100) % _tokens.Length]);
        stream.Result.Text = string.Join(" ", words);
    }

    public void Dispose() { }
}

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public float MaxSpeechDuration { get; set; } = 30f;
    public int WindowSize { get; set; } = 512;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
}

public sealed class SpeechSegment
{
    public SpeechSegment(int start, float[] samples) { Start = start; Samples = samples; }
    public int Start { get; }
    public float[] Samples { get; }
}

public sealed class VoiceActivityDetector : IDisposable
{
    private readonly VadModelConfig _config;
    private readonly Queue<SpeechSegment> _segments = new();
    private readonly List<float> _window = new();
    private readonly List<float> _speech = new();
    private int _position;
    private int _speechStart = -1;
    private int _silence;

    /// <summary>
    /// bufferSizeInSeconds is ignored here, while the real detector sizes its sample buffer by it.
    /// </summary>
    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        // The Silero model file is only checked for existence and is never loaded.
        if (!File.Exists(config.SileroVad.Model)) throw new FileNotFoundException("VAD model not found", config.SileroVad.Model);
        _config = config;
    }

    public void AcceptWaveform(float[] samples)
    {
        var size = _config.SileroVad.WindowSize;
        foreach (var sample in samples)
        {
            _window.Add(sample);
            if (_window.Count < size) continue;
            Feed(_window.ToArray());
            _window.Clear();
        }
    }

    private void Feed(float[] window)
    {
        var vad = _config.SileroVad;
        // The probability of speech is taken as the window's RMS energy scaled so that 0.05 is
        // certain speech; Threshold compares against it as against Silero's output.
        var voiced = Math.Min(1f, Vad.Rms(window) * 20f) >= vad.Threshold;
        if (voiced)
        {
            if (_speechStart < 0) _speechStart = _position;
            _silence = 0;
        }
        if (_speechStart >= 0)
        {
            _speech.AddRange(window);
            if (!voiced) _silence += window.Length;
            if (_silence >= vad.MinSilenceDuration * _config.SampleRate) Close();
            else if (_speech.Count >= vad.MaxSpeechDuration * _config.SampleRate) Close();
        }
        _position += window.Length;
    }

    private void Close()
    {
        var voicedLength = _speech.Count - _silence;
        if (voicedLength >= _config.SileroVad.MinSpeechDuration * _config.SampleRate)
            _segments.Enqueue(new SpeechSegment(_speechStart, _speech.Take(voicedLength).ToArray()));
        _speech.Clear();
        _speechStart = -1;
        _silence = 0;
    }

    public bool IsSpeechDetected() => _speechStart >= 0 && _silence == 0;
    public bool IsEmpty() => _segments.Count == 0;
    public SpeechSegment Front() => _segments.Peek();
    public void Pop() => _segments.Dequeue();

    /// <summary>Closes the speech in progress as a segment.</summary>
    public void Flush()
    {
        if (_window.Count > 0) { Feed(_window.ToArray()); _window.Clear(); }
        if (_speechStart >= 0) Close();
    }

    public void Dispose() { }
}

internal static class Vad
{
    internal static float Rms(IReadOnlyList<float> samples)
    {
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        return samples.Count == 0 ? 0 : (float)Math.Sqrt(sum / samples.Count);
    }

    /// <summary>Runs of 10 ms frames whose energy reaches the threshold, with gaps under 200 ms bridged.</summary>
    internal static IEnumerable<float[]> VoicedRuns(List<float> samples, int sampleRate, float threshold)
    {
        var frame = sampleRate / 100;
        int start = -1, lastVoiced = -1;
        for (var i = 0; i + frame <= samples.Count; i += frame)
        {
            if (Rms(samples.GetRange(i, frame)) < threshold) continue;
            if (start >= 0 && i - lastVoiced > sampleRate / 5)
            {
                yield return samples.GetRange(start, lastVoiced + frame - start).ToArray();
                start = -1;
            }
            if (start < 0) start = i;
            lastVoiced = i;
        }
        if (start >= 0) yield return samples.GetRange(start, lastVoiced + frame - start).ToArray();
    }
}
