/*
 * Builds a model folder and a WAV in a temporary folder, points XDG_DATA_HOME at it so
 * SpeechEngine.Load finds the models there, and checks what TranscribeWavFile returns. A second
 * test leaves the folder empty and checks that Load fails with a message naming a missing file.
 */
using NAudio.Wave;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

/// <summary>--transcribe: the WAV goes through SpeechEngine as App.RunHeadlessTranscribe joins it,
/// with the SherpaOnnx stand-in and a test-made model set under LocalApplicationData.</summary>
public class TranscribeTests
{
    /// <summary>
    /// Each part is a duration and an amplitude for a 220 Hz sine at 16 kHz mono float; an
    /// amplitude of 0 writes silence.
    /// </summary>
    private static string Transcribe(TempDir dir, params (double Seconds, float Amplitude)[] parts)
    {
        // The engine looks for models under VoxLocalData/models in the data home that
        // XDG_DATA_HOME names.
        var models = Path.Combine(dir.Path, "VoxLocalData", "models");
        var set = Directory.CreateDirectory(Path.Combine(models, "parakeet-tdt-0.6b-v3-int8")).FullName;
        // Writes the three model files, the token list and the VAD file that Load checks for.
        foreach (var f in new[] { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx" }) File.WriteAllText(Path.Combine(set, f), "onnx");
        File.WriteAllText(Path.Combine(set, "tokens.txt"), "<blk> 0\n▁bonjour 1\n▁monde 2\n▁dictée 3\n");
        File.WriteAllText(Path.Combine(models, "silero_vad.onnx"), "onnx");

        var wav = dir.File("in.wav");
        // The writer must be disposed before the engine reads the file; 0.5 seconds gives 8000
        // samples.
        using (var writer = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1)))
            foreach (var (seconds, amplitude) in parts)
                for (var i = 0; i < (int)(seconds * 16000); i++)
                    writer.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 220 * i / 16000));

        // The earlier value is restored in finally so the variable does not leak into other tests.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            var settings = Settings.CreateDefault();
            settings.Transcription.LowMemoryMode = true;
            using var engine = new SpeechEngine(new Logger(dir.File("logs")));
            // The failure message is passed as the assertion text so a failed load shows its
            // cause.
            Assert.True(engine.Load(settings), engine.LoadFailureMessage);
            return engine.TranscribeWavFile(wav);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }

    [Fact]
    public void SpeechGivesTextAndSilenceGivesNone()
    {
        using var dir = new TempDir();
        // Two tone bursts separated by 0.6 seconds of silence must give text of exactly two
        // space-separated words.
        var text = Transcribe(dir, (0.5, 0.3f), (0.6, 0f), (0.3, 0.3f));
        Assert.Equal(2, text.Split(' ').Length);

        using var quiet = new TempDir();
        // One second of silence gives an empty string.
        Assert.Equal("", Transcribe(quiet, (1.0, 0f)));
    }

    [Fact]
    public void AMissingModelFailsTheLoadWithTheMissingFiles()
    {
        using var dir = new TempDir();
        // No model files are written here; finally resets the variable to null.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            using var engine = new SpeechEngine(new Logger(dir.File("logs")));
            Assert.False(engine.Load(Settings.CreateDefault()));
            // The failure message names the missing VAD file.
            Assert.Contains("silero_vad.onnx", engine.LoadFailureMessage);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }
}
