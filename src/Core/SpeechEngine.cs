/*
 * Finds, checks and loads a local transducer speech model and a Silero voice-activity model, then
 * turns 16 kHz mono float samples into text. Validate looks for the files under the models root
 * and lists anything missing. Load uses that result to build a final recognizer and, unless
 * low-memory mode is on, a second partial recognizer with fewer threads. Each recognizer has its
 * own lock, so a final decode and a partial decode can run at the same time, while calls on the
 * same recognizer wait in turn. CreateVad and DecodeFinal need a successful Load first; Load and
 * Dispose both release the recognizers under their locks.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SherpaOnnx;
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.Core;

public sealed class SpeechEngine : IDisposable, ISpeechDecoder
{
    /// <summary>
    /// Every recognizer stream, the VAD and file resampling use this rate, so samples passed to the
    /// decode methods must already be 16 kHz mono.
    /// </summary>
    public const int SampleRate = 16000;

    private readonly Logger _log;
    private OfflineRecognizer? _finalRecognizer;
    private OfflineRecognizer? _partialRecognizer;
    /// <summary>
    /// Stays null until the first successful Load; CreateVad throws while it is null.
    /// </summary>
    private string? _sileroVadPath;
    /// <summary>
    /// Separate locks let a partial decode run while a final decode is in progress;
    /// ReleaseRecognizers takes each one in turn.
    /// </summary>
    private readonly object _finalGate = new();
    private readonly object _partialGate = new();

    public SpeechEngine(Logger log) => _log = log;

    public bool IsLoaded { get; private set; }
    public string? LoadFailureMessage { get; private set; }

    public event Action<bool>? LoadCompleted;

    /// <summary>Racine des modèles en LocalAppData. Doit rester hors du dossier d'application
    /// pour survivre aux mises à jour Velopack.</summary>
    public static string ModelsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VoxLocalData", "models");

    /// <summary>
    /// Older models location; MigrateLegacyModelIfNeeded moves its whole tree to ModelsRoot.
    /// </summary>
    private static string LegacyModelsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VoxLocal", "models");

    /// <summary>Déplace un modèle historique hors de Velopack/Current si l'arbre neuf est vide.
    /// Conserve le répertoire entier : aucune transcription n'est perdue.</summary>
    public static void MigrateLegacyModelIfNeeded(Logger? log = null)
    {
        try
        {
            var legacy = LegacyModelsRoot;
            var target = ModelsRoot;
            // If both roots resolve to the same folder, there is nothing to move.
            if (string.Equals(legacy, target, StringComparison.OrdinalIgnoreCase)) return;
            if (!Directory.Exists(legacy)) return;
            // Any entry already under the new root stops the migration, so installed models are
            // never overwritten.
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) return;
            // An empty target folder is removed because Directory.Move fails when the destination
            // already exists.
            if (Directory.Exists(target)) Directory.Delete(target);
            // Creates the parent folder so the move has somewhere to land.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            Directory.Move(legacy, target);
            log?.Info("Modèle déplacé hors de la racine Velopack (migration auto-update).");
        }
        catch (Exception ex) { log?.Warn("Migration du modèle impossible", ex); }
    }

    /// <summary>
    /// Returns paths only when all four files exist at the top level of modelDir, otherwise null;
    /// subfolders are not searched.
    /// </summary>
    public static ModelPaths? ResolveModelPaths(string modelDir)
    {
        if (!Directory.Exists(modelDir)) return null;

        var encoder = Find(modelDir, "*encoder*.onnx");
        var decoder = Find(modelDir, "*decoder*.onnx");
        var joiner = Find(modelDir, "*joiner*.onnx");
        // An exact tokens.txt is preferred over any looser token file.
        var tokens = Find(modelDir, "tokens.txt") ?? Find(modelDir, "*token*.txt");
        if (encoder == null || decoder == null || joiner == null || tokens == null) return null;
        return new ModelPaths(encoder, decoder, joiner, tokens);
    }

    /// <summary>
    /// Among the matches, the shortest full path wins. In one folder that means the shortest name,
    /// so encoder.onnx beats encoder.int8.onnx. Returns null when nothing matches.
    /// </summary>
    private static string? Find(string dir, string pattern) =>
        Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly).OrderBy(f => f.Length).FirstOrDefault();

    /// <summary>
    /// Passes the rooted overload to ModelSetLayout.ResolveActive as a callback and validates the
    /// root it returns.
    /// </summary>
    public static ModelValidation Validate() => Validate(ModelSetLayout.ResolveActive(ModelsRoot, Validate));

    /// <summary>
    /// IsValid needs both a VAD file and a complete model folder; MissingFiles holds readable
    /// entries for whatever was not found.
    /// </summary>
    public static ModelValidation Validate(string root)
    {
        var missing = new List<string>();

        string? vad = null;
        if (Directory.Exists(root))
        {
            var direct = Path.Combine(root, "silero_vad.onnx");
            // An exact silero_vad.onnx is preferred; otherwise any top-level file with vad in its
            // name is used.
            vad = File.Exists(direct) ? direct : Find(root, "*vad*.onnx");
        }
        if (vad == null)
            missing.Add("silero_vad.onnx (attendu dans %LOCALAPPDATA%\\VoxLocalData\\models)");

        // Dossier attendu d'abord.
        // Repli sur le premier sous-dossier contenant réellement un modèle, pour tolérer un
        // téléchargement manuel qui aurait conservé le nom upstream.
        string? modelDir = null;
        ModelPaths? paths = null;
        // The expected folder name is tried first, before any scan.
        var dir = Path.Combine(root, "parakeet-tdt-0.6b-v3-int8");
        paths = ResolveModelPaths(dir);
        if (paths != null) modelDir = dir;
        else if (Directory.Exists(root))
            foreach (var candidate in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(candidate);
                // Test audio and reserved layout folders are never treated as model folders.
                if (name.Equals("test_wavs", StringComparison.OrdinalIgnoreCase)
                    || ModelSetLayout.IsReservedName(name)) continue;
                paths = ResolveModelPaths(candidate);
                if (paths != null) { modelDir = candidate; break; }
            }
        if (paths == null)
        {
            // With no usable model, one folder is chosen for the report: the expected folder if it
            // exists, else the first subfolder not skipped. It is null when the root is missing or
            // holds no such subfolder.
            var existing = Directory.Exists(dir) ? dir : Directory.Exists(root)
                ? Directory.EnumerateDirectories(root).FirstOrDefault(d =>
                    !Path.GetFileName(d).Equals("test_wavs", StringComparison.OrdinalIgnoreCase)
                    && !ModelSetLayout.IsReservedName(Path.GetFileName(d))) : null;
            if (existing == null)
                missing.Add("dossier du modèle Parakeet (aucun sous-dossier valide dans %LOCALAPPDATA%\\VoxLocalData\\models)");
            else
            {
                // Lists each missing file separately, prefixed with the folder name, so a partly
                // downloaded model shows exactly what is absent.
                var n = Path.GetFileName(existing);
                if (Find(existing, "*encoder*.onnx") == null) missing.Add($"{n}\\*encoder*.onnx");
                if (Find(existing, "*decoder*.onnx") == null) missing.Add($"{n}\\*decoder*.onnx");
                if (Find(existing, "*joiner*.onnx") == null) missing.Add($"{n}\\*joiner*.onnx");
                if (Find(existing, "tokens.txt") == null && Find(existing, "*token*.txt") == null)
                    missing.Add($"{n}\\tokens.txt");
            }
        }

        // ModelDir and Paths stay null whenever no model folder is complete.
        return new ModelValidation(paths != null && vad != null, modelDir, paths, vad, missing);
    }

    // ---- Chargement des recognizers -------------------------------------------------

    public bool Load(Settings settings)
    {
        // Existing recognizers are released before validation, so a failed reload leaves no usable
        // old instance.
        IsLoaded = false;
        ReleaseRecognizers();
        try
        {
            var validation = Validate();
            if (!validation.IsValid)
            {
                LoadFailureMessage = "Fichier(s) de modèle manquant(s) : " + string.Join(" ; ", validation.MissingFiles) + ". Consultez BUILD.md section 2.";
                _log.Error(LoadFailureMessage);
                // ModelSetLayout.AfterLoad runs on every outcome, before LoadCompleted is raised.
                ModelSetLayout.AfterLoad(ModelsRoot, false, Validate, _log); LoadCompleted?.Invoke(false);
                return false;
            }

            _sileroVadPath = validation.SileroVadPath!;
            _log.Info("Modèle : " + validation.ModelDir);

            var cores = Environment.ProcessorCount;
            // The final thread count comes from settings, clamped to 1..8. The partial count is a
            // quarter of the cores, clamped to 1..2: 4 cores give 1, 8 give 2, and 16 give 4,
            // clamped to 2.
            int finalThreads = Math.Clamp(settings.Transcription.FinalThreads, 1, 8);
            int partialThreads = Math.Clamp(cores / 4, 1, 2);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            _finalRecognizer = CreateRecognizer(validation.Paths!, finalThreads);
            _log.Info($"Reconnaisseur final chargé ({finalThreads} threads) en {sw.ElapsedMilliseconds} ms");

            // Without the partial recognizer, DecodePartial returns null instead of text.
            if (!settings.Transcription.LowMemoryMode)
            {
                sw.Restart();
                _partialRecognizer = CreateRecognizer(validation.Paths!, partialThreads);
                _log.Info($"Reconnaisseur partiel chargé ({partialThreads} threads) en {sw.ElapsedMilliseconds} ms");
            }
            else
            {
                _log.Info("Mode mémoire réduite : pas d'instance partielle.");
            }

            IsLoaded = true;
            ModelSetLayout.AfterLoad(ModelsRoot, true, Validate, _log); LoadCompleted?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            LoadFailureMessage = "Échec du chargement du modèle de transcription.";
            _log.Error("Échec du chargement du modèle", ex);
            IsLoaded = false;
            // Disposes anything built before the throw, such as a final recognizer that loaded
            // when the partial one then failed.
            ReleaseRecognizers();
            ModelSetLayout.AfterLoad(ModelsRoot, false, Validate, _log); LoadCompleted?.Invoke(false);
            return false;
        }
    }

    /// <summary>
    /// Builds a CPU NeMo transducer recognizer with greedy search over 80-dimension features at
    /// SampleRate.
    /// </summary>
    private static OfflineRecognizer CreateRecognizer(ModelPaths paths, int numThreads)
    {
        var config = new OfflineRecognizerConfig();
        config.ModelConfig.Transducer.Encoder = paths.Encoder;
        config.ModelConfig.Transducer.Decoder = paths.Decoder;
        config.ModelConfig.Transducer.Joiner = paths.Joiner;
        config.ModelConfig.Tokens = paths.Tokens;
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = numThreads;
        config.ModelConfig.Provider = "cpu";
        config.ModelConfig.Debug = 0;
        config.DecodingMethod = "greedy_search";
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;
        return new OfflineRecognizer(config);
    }

    /// <summary>VAD Silero : segmentation des prises de parole.</summary>
    public VoiceActivityDetector CreateVad(int silenceDurationMs)
    {
        // Needs a successful Load first. The caller owns the returned detector and sets its
        // silence length.
        if (_sileroVadPath == null) throw new InvalidOperationException("Moteur non chargé.");
        var config = new VadModelConfig();
        config.SileroVad.Model = _sileroVadPath;
        config.SileroVad.Threshold = 0.4f;
        // The setting is in milliseconds and the VAD expects seconds, so 800 ms becomes 0.8.
        config.SileroVad.MinSilenceDuration = silenceDurationMs / 1000f;
        config.SileroVad.MinSpeechDuration = 0.25f;
        config.SileroVad.MaxSpeechDuration = 30f;
        config.SileroVad.WindowSize = 512;
        config.SampleRate = SampleRate;
        config.NumThreads = 1;

        return new VoiceActivityDetector(config, bufferSizeInSeconds: 60f);
    }

    // ---- Décodage --------------------------------------------------------------------

    public string DecodeFinal(float[] samples)
    {
        // The lock is held for the whole decode, so ReleaseRecognizers cannot dispose the
        // recognizer while it is in use.
        lock (_finalGate)
        {
            var r = _finalRecognizer ?? throw new InvalidOperationException("Moteur non chargé.");
            // A fresh stream for each call means no audio or text carries over between calls.
            using var stream = r.CreateStream();
            stream.AcceptWaveform(SampleRate, samples);
            r.Decode(stream);
            return stream.Result.Text.Trim();
        }
    }

    public string? DecodePartial(float[] samples)
    {
        lock (_partialGate)
        {
            var r = _partialRecognizer;
            // Returns null rather than throwing when no partial recognizer exists, in low-memory
            // mode or before loading.
            if (r == null) return null;
            using var stream = r.CreateStream();
            stream.AcceptWaveform(SampleRate, samples);
            r.Decode(stream);
            return stream.Result.Text.Trim();
        }
    }

    public string TranscribeWavFile(string path)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider provider = reader;
        // Stereo is downmixed first, then resampled to 16 kHz only when the rate differs.
        if (reader.WaveFormat.Channels > 1) provider = new AnyToMonoSampleProvider(provider);
        if (provider.WaveFormat.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, SampleRate);

        // Starts with room for 30 seconds (480000 samples); the whole file is held in memory
        // before decoding.
        var samples = new List<float>(SampleRate * 30);
        var buffer = new float[SampleRate];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i < read; i++) samples.Add(buffer[i]);

        // Goes through the final recognizer, so it waits on the same lock as live dictation.
        return DecodeFinal(samples.ToArray());
    }

    public void Dispose()
    {
        IsLoaded = false;
        ReleaseRecognizers();
    }

    /// <summary>
    /// Taking each lock lets any decode in progress finish before its recognizer is disposed.
    /// </summary>
    private void ReleaseRecognizers()
    {
        lock (_finalGate) { _finalRecognizer?.Dispose(); _finalRecognizer = null; }
        lock (_partialGate) { _partialRecognizer?.Dispose(); _partialRecognizer = null; }
    }
}
