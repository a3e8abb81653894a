/*
 * Writes log lines to a daily UTF-8 file from a dedicated background thread. Info, Warn and Error
 * build a timestamped line and hand it to a bounded queue. WriterLoop drains that queue, opens the
 * day's file lazily, switches files when the date changes and flushes when the queue runs empty.
 * The constructor removes old files before starting the thread. Dispose closes the queue and waits
 * briefly for the writer to finish.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;

namespace VoxLocal.Services;

/// <summary>
/// Logger asynchrone en fichier UTF-8. Les WriteLine ne bloquent jamais :
/// ils passent par une file consommée par un thread d'écriture dédié.
/// Rotation : suppression des fichiers de plus de 7 jours au démarrage.
/// Fichier du jour partagé ; s'il est verrouillé par une autre instance, fichier propre
/// au processus («-pidNNN»).
/// </summary>
public sealed class Logger : IDisposable
{
    private readonly string _dir;
    private readonly Thread _writerThread;
    /// <summary>
    /// TryAdd without a timeout returns false when 10,000 lines are waiting, so extra lines are
    /// dropped instead of blocking callers.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(boundedCapacity: 10_000);

    public Logger(string? directory = null)
    {
        _dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VoxLocal", "logs");
        Directory.CreateDirectory(_dir);

        // Rotation runs once, at construction, before any file is opened for writing.
        TryRotate();

        // A background thread does not keep the process alive at shutdown.
        _writerThread = new Thread(WriterLoop)
        {
            IsBackground = true,
            Name = "VoxLocal.Logger"
        };
        _writerThread.Start();
    }

    public string LogDirectory => _dir;

    /// <summary>
    /// Chemins candidats pour un jour donné : le fichier partagé ; ou, s'il est
    /// verrouillé par une autre instance, un fichier dédié à ce processus. Exposé pour
    /// les tests de concurrence.
    /// </summary>
    public static IReadOnlyList<string> CandidatePaths(string directory, DateTime day, int processId)
    {
        // The invariant culture keeps file names independent of the user's locale settings.
        var stamp = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Order matters: TryOpen tries the shared daily file first and the per-process file only
        // if the shared one cannot be opened.
        return new[]
        {
            Path.Combine(directory, $"voxlocal-{stamp}.log"),
            Path.Combine(directory, $"voxlocal-{stamp}-pid{processId}.log")
        };
    }

    public void Info(string message) => Enqueue("INFO ", message);
    public void Warn(string message) => Enqueue("WARN ", message);
    /// <summary>Avertissement exceptionnel sans trace — détail réduit par SafeDetail.</summary>
    public void Warn(string message, Exception? ex) => Enqueue("WARN ", ex is null ? message : $"{message} — {SafeDetail(ex)}");
    /// <summary>
    /// Error appends the stack trace, whereas Warn with an exception logs only SafeDetail.
    /// </summary>
    public void Error(string message, Exception? ex = null) => Enqueue("ERROR", FormatError(message, ex));

    internal static string FormatError(string message, Exception? ex)
    {
        if (ex is null) return message;
        var detail = SafeDetail(ex);
        // La trace, préfixée d'un saut de ligne, est le point de départ du diagnostic.
        return $"{message} — {detail}{Environment.NewLine}{ex.StackTrace}";
    }

    /// <summary>
    /// Type toujours ; message seulement pour les exceptions de système de fichiers et
    /// d'interopérabilité.
    /// Exposé pour les tests de politique de log.
    /// </summary>
    internal static string SafeDetail(Exception ex)
        => ex is IOException or UnauthorizedAccessException
                or System.Runtime.InteropServices.COMException
                or System.ComponentModel.Win32Exception
            ? $"{ex.GetType().Name}: {ex.Message}"
            : ex.GetType().Name;

    private void Enqueue(string level, string message)
    {
        // This fast check skips formatting once Dispose has begun; a closing that races past it is
        // caught below.
        if (_queue.IsAddingCompleted) return;
        // The timestamp records when the call was made, not when the writer thread gets to the
        // line.
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
        try { _queue.TryAdd(line); }
        catch (InvalidOperationException) { /* Course Dispose/Enqueue : journal déjà fermé — sans objet en arrêt */ }
    }

    private void WriterLoop()
    {
        StreamWriter? writer = null;
        var writerDay = "";
        try
        {
            // The loop ends only after CompleteAdding has been called and the queue has been
            // emptied.
            foreach (var line in _queue.GetConsumingEnumerable())
            {
                var now = DateTime.Now;
                // The day is taken at write time, so a line queued just before midnight can land
                // in the next day's file.
                var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (writer is not null && day != writerDay) Release(ref writer);
                if (writer is null)
                {
                    // If no file can be opened, this line is dropped and the next line tries
                    // again, because writer is still null.
                    writer = TryOpen(now);
                    writerDay = day;
                    if (writer is null) continue; // aucun fichier ouvrable : on écarte
                }

                try
                {
                    writer.WriteLine(line);
                    // Flushing only when the queue is empty batches bursts into one disk write.
                    if (_queue.Count == 0) writer.Flush(); // batch naturel
                }
                catch
                {
                    // The failing line is lost; clearing the writer makes the next line reopen a
                    // file.
                    Release(ref writer); // écriture impossible : on tente de rouvrir au prochain tour
                }
            }
        }
        catch
        {
            // Le journal ne doit jamais faire tomber l'app.
        }
        finally
        {
            Release(ref writer);
        }
    }

    /// <summary>
    /// Fichier du jour partagé ; verrou tenu par une autre instance → fichier propre à ce
    /// processus ; indisponible partout → null (entrée écartée).
    /// </summary>
    private StreamWriter? TryOpen(DateTime day)
    {
        // FileShare.Read lets other processes read the file but not write it, so a second instance
        // gets an IOException here and falls back to its per-process file.
        foreach (var path in CandidatePaths(_dir, day, Environment.ProcessId))
        {
            try
            {
                return new StreamWriter(
                    new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read),
                    Encoding.UTF8);
            }
            catch (IOException) { /* verrouillé : on tente le fichier dédié */ }
            catch (UnauthorizedAccessException) { }
        }
        return null;
    }

    private static void Release(ref StreamWriter? writer)
    {
        try { writer?.Dispose(); }
        catch { /* fermeture sur fichier arraché : rien à faire */ }
        // Setting the writer to null is what tells WriterLoop to open a file again.
        writer = null;
    }

    private void TryRotate()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-7);
            // The pattern also covers the per-process files, and age is judged by last write time:
            // anything untouched for over 7 days is deleted.
            foreach (var file in Directory.EnumerateFiles(_dir, "voxlocal-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
            }
        }
        catch
        {
            // Rotation best-effort.
        }
    }

    public void Dispose()
    {
        // CompleteAdding lets WriterLoop drain the remaining lines and exit; if that takes longer
        // than two seconds, Dispose returns anyway.
        _queue.CompleteAdding();
        _writerThread.Join(TimeSpan.FromSeconds(2));
    }
}
