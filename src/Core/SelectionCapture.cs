/*
 * Reads the text selected in the foreground window by saving the clipboard, sending a synthetic
 * Ctrl+C, waiting for the clipboard sequence number to change, reading the copied text and then
 * putting the user's clipboard back. Capture runs all of this on a dedicated STA thread and waits
 * for it, so callers get a result synchronously. When nothing is copied, the existing clipboard
 * image can be read instead and exposed as a lazily encoded JPEG source. SelectionDelivery then
 * decides whether AI output replaces the selection or goes to a bubble, and which provenance
 * banner labels it.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VoxLocal.Native;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Capture de la sélection.
///
/// Le texte sélectionné est lu par un faux « Copier » (Ctrl+C). Le presse-papiers de
/// l'utilisateur est sauvegardé puis restauré.
/// </summary>
public static class SelectionCapture
{
    private const int CopyTimeoutMs = 600;
    private const int PollIntervalMs = 50;

    /// <summary>
    /// Capture le texte sélectionné dans la fenêtre au premier plan.
    /// Fonctionne dans un thread STA dédié (accès GUI requis) ; le thread est joint avant le retour.
    /// </summary>
    public static SelectionCaptureResult Capture(
        nint targetWindow, int maxCharacters, bool preserveClipboard, Logger log, bool captureImage = false)
    {
        // Refus dur sur console : le Ctrl+C serait interprété comme SIGINT (annulation du flux).
        if (Win32.IsConsoleWindow(targetWindow))
        {
            log.Info("Fenêtre console au premier plan — capture refusée.");
            return new SelectionCaptureResult(SelectionCaptureStatus.ConsoleRefused, null,
                Resources.Loc.T("Selection_ConsoleRefusee"));
        }

        // This is the default result: if CaptureCore throws, the catch only logs, and the caller
        // receives ClipboardUnavailable.
        SelectionCaptureResult result = new(SelectionCaptureStatus.ClipboardUnavailable, null,
            Resources.Loc.T("Selection_PressePapiersInaccessible"));

        // Tout accès au presse-papiers/GUI se fait dans un thread STA dédié.
        var thread = new Thread(() =>
        {
            try { result = CaptureCore(maxCharacters, preserveClipboard, captureImage, log); }
            catch (Exception ex) { log.Error("Échec inattendu de la capture de la sélection", ex); }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the calling thread until the capture finishes, so `result` is read only
        // after the worker thread has written it.
        thread.Join();
        log.Info($"Capture de la sélection — {result.Status}" +
            (result.Text is not null ? $" ({result.Text.Length} caractères)" : ""));
        if (result.Image is { } capture && capture.Status != ClipboardImageStatus.Aucune)
            log.Info($"Pièce jointe image — {capture.Status} " +
                $"({capture.Width}×{capture.Height}, {capture.Jpeg?.Length ?? 0} octets)");
        return result;
    }

    private static SelectionCaptureResult CaptureCore(
        int maxCharacters, bool preserveClipboard, bool captureImage, Logger log)
    {
        // The sequence number is taken before anything is copied; the polling loop below treats
        // any later change as the source app having answered the Ctrl+C.
        uint sequenceBefore = Win32.GetClipboardSequenceNumber();

        // Sauvegarde contextuelle du presse-papiers (texte ou non-textuel).
        bool hadText = false, hadNonText = false;
        string previousText = "";
        // If the clipboard cannot be opened after five attempts, the capture stops before sending
        // Ctrl+C, so the user's clipboard is never overwritten without a backup.
        if (!TryClipboard(() =>
        {
            var data = Clipboard.GetDataObject();
            if (data is null) return;
            if (data.GetDataPresent(DataFormats.UnicodeText) || data.GetDataPresent(DataFormats.Text))
            { hadText = true; previousText = Clipboard.GetText(); }
            else if (data.GetFormats(false).Length > 0) hadNonText = true;
        }, attempts: 5, delayMs: 20))
        {
            return new SelectionCaptureResult(SelectionCaptureStatus.ClipboardUnavailable, null,
                Resources.Loc.T("Selection_PressePapiersInaccessible"));
        }

        // Waiting for Shift, Alt and the Windows keys to be released keeps a still-held hotkey
        // modifier from turning the synthetic Ctrl+C into a different shortcut.
        WaitForModifierRelease();
        SendCtrlC();

        // Attente de la MISE À JOUR du numéro de séquence.
        bool updated = false;
        // With 600 ms and 50 ms steps, the loop checks at most 12 times and stops at the first
        // change.
        for (int waited = 0; waited < CopyTimeoutMs; waited += PollIntervalMs)
        {
            Thread.Sleep(PollIntervalMs);
            if (Win32.GetClipboardSequenceNumber() != sequenceBefore) { updated = true; break; }
        }

        // No change within the timeout means the target copied nothing, so the clipboard still
        // holds the user's own content. No restore is needed, and any image found there is the one
        // the reader may attach.
        if (!updated)
        {
            // Aucune copie de texte : lecture éventuelle de l'image du presse-papiers.
            var image = captureImage
                ? ClipboardImageReader.Read(sequenceBefore, Win32.GetClipboardSequenceNumber, () => OuvrirImage(log),
                    ClipboardImageSizingRule.LongSideMax, ClipboardImageSizingRule.InputPixelMax, ClipboardImageReader.MaxBytes)
                : null;
            return new SelectionCaptureResult(SelectionCaptureStatus.NothingSelected, null,
                Resources.Loc.T("Selection_AucunTexte")) { Image = image };
        }

        // Le numéro de séquence a changé : lire le texte déposé par l'application source.
        string copied = "";
        // The return value is ignored: if reading fails, `copied` stays empty and the capture ends
        // in the NonTextual branch below.
        TryClipboard(() => copied = Clipboard.GetText(), attempts: 5, delayMs: 20);

        // Restauration du presse-papiers de l'utilisateur.
        if (preserveClipboard)
        {
            // Restoring happens before the empty and length checks, so the user's clipboard is
            // also put back when the result is NonTextual or TooLong. An originally empty
            // clipboard is cleared again.
            if (hadText) TryClipboard(() => Clipboard.SetText(previousText), attempts: 5, delayMs: 20);
            else if (!hadNonText) TryClipboard(() => Clipboard.Clear(), attempts: 5, delayMs: 20);
            // Un presse-papiers non-textuel ne peut pas être restauré par l'API standard.
        }

        if (string.IsNullOrWhiteSpace(copied))
        {
            log.Info("Copie non textuelle — la sélection existe mais n'est pas du texte.");
            return new SelectionCaptureResult(SelectionCaptureStatus.NonTextual, null,
                Resources.Loc.T("Selection_NonTextuelle"));
        }

        // Seuil anti-fuite.
        if (copied.Length > maxCharacters)
        {
            // The text is dropped rather than truncated. For example, with maxCharacters 5000 and
            // 7200 copied characters, the result has no text and a message built from both
            // numbers.
            return new SelectionCaptureResult(SelectionCaptureStatus.TooLong, null,
                Resources.Loc.F("Selection_TropLongue_Format", copied.Length, maxCharacters));
        }

        // The notice appears only when preservation was requested but the earlier clipboard held
        // non-text data, which the copy has overwritten.
        string? info = hadNonText && preserveClipboard ? Resources.Loc.T("Selection_NonTextuelNonPreserve") : null;
        return new SelectionCaptureResult(SelectionCaptureStatus.Ok, copied, info);
    }

    /// <summary>Exécute une opération presse-papiers en tolérant les erreurs transitoires.</summary>
    private static bool TryClipboard(Action action, int attempts = 5, int delayMs = 20)
    {
        // With the defaults, at most five tries and about 100 ms of sleeping. Only COM/external
        // errors are retried; any other exception propagates to the caller.
        for (int i = 0; i < attempts; i++)
        {
            try { action(); return true; }
            catch (COMException) { Thread.Sleep(delayMs); }
            catch (ExternalException) { Thread.Sleep(delayMs); }
        }
        return false;
    }

    /// <summary>Attend que les touches modificatrices physiques soient relâchées.</summary>
    private static void WaitForModifierRelease()
    {
        // The wait is capped at 40 checks of 10 ms each; after about 400 ms the copy is sent even
        // if a key is still down.
        for (int waited = 0; waited < 400; waited += 10)
        {
            if (!Win32.IsKeyDown(Win32.VK_SHIFT) && !Win32.IsKeyDown(Win32.VK_MENU) &&
                !Win32.IsKeyDown(Win32.VK_LWIN) && !Win32.IsKeyDown(Win32.VK_RWIN)) return;
            Thread.Sleep(10);
        }
    }

    /// <summary>Envoie Ctrl+C (down, down, up, up) via SendInput.</summary>
    private static void SendCtrlC()
    {
        // The order down Ctrl, down C, up C, up Ctrl makes the target see C while Ctrl is held.
        // Sending all four in one SendInput call keeps them together in the input stream.
        var inputs = new Win32.INPUT[]
        {
            Win32.KeyDown(Win32.VK_CONTROL), Win32.KeyDown(Win32.VK_C),
            Win32.KeyUp(Win32.VK_C), Win32.KeyUp(Win32.VK_CONTROL)
        };
        Win32.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Win32.INPUT>());
    }

    /// <summary>
    /// Lecture protégée de l'image du presse-papiers : chaque opération passe par
    /// <see cref="TryClipboard"/> (verrou transitoire réessayé), tout échec donne un résultat
    /// « illisible ». L'image est gelée pour pouvoir changer de thread.
    /// </summary>
    private static ClipboardImageProbe OuvrirImage(Logger log)
    {
        try
        {
            BitmapSource? source = null;
            bool contientImage = false;
            if (!TryClipboard(() =>
                {
                    contientImage = Clipboard.ContainsImage();
                    if (contientImage) source = Clipboard.GetImage();
                }))
            {
                log.Info("Presse-papiers inaccessible — aucune image lue.");
                return ClipboardImageProbe.Illisible();
            }
            // There are three outcomes: no image gives Aucune; ContainsImage true but GetImage
            // returning null gives Illisible; a bitmap gives Trouvee.
            if (source is null) return contientImage ? ClipboardImageProbe.Illisible() : ClipboardImageProbe.Aucune();
            if (source.CanFreeze) source.Freeze();
            return ClipboardImageProbe.Trouvee(new BitmapClipboardImageSource(source));
        }
        catch (Exception ex)
        {
            log.Error("Lecture de l'image du presse-papiers impossible", ex);
            return ClipboardImageProbe.Illisible();
        }
    }

    /// <summary>
    /// Image du presse-papiers en JPEG, sans jamais lever : un échec d'encodage
    /// renvoie null.
    /// </summary>
    private sealed class BitmapClipboardImageSource : IClipboardImageSource
    {
        private readonly BitmapSource _source;

        public BitmapClipboardImageSource(BitmapSource source) { _source = source; }

        public int PixelWidth => _source.PixelWidth;
        public int PixelHeight => _source.PixelHeight;

        public byte[]? EncodeJpeg(int width, int height)
        {
            try
            {
                BitmapSource image = _source;
                // Scaling is only applied when the requested size differs. For example, 3000×2000
                // requested at 1500×1000 uses factors 0.5 and 0.5. Axes are scaled independently,
                // so a different aspect ratio stretches the image.
                if (width != _source.PixelWidth || height != _source.PixelHeight)
                {
                    image = new TransformedBitmap(_source, new ScaleTransform(
                        width / (double)_source.PixelWidth, height / (double)_source.PixelHeight));
                }
                // JPEG sans transparence : conversion en Bgr24.
                var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr24, null, 0);
                // Every frame is encoded at quality 80, whatever the requested size.
                var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
                encoder.Frames.Add(BitmapFrame.Create(converted));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                return stream.ToArray();
            }
            catch (Exception) { return null; }
        }
    }
}

/// <summary>
/// Décision de livraison et bannière d'affichage : le texte de remplacement n'est
/// jamais affiché sans bannière de provenance.
/// </summary>
public static class SelectionDelivery
{
    /// <summary>
    /// Un brouillon ne remplace JAMAIS le texte sélectionné : il va en bulle ; sinon injection
    /// tant qu'il y a une entrée ET qu'elle est toujours au premier plan, avec repli en bulle.
    /// </summary>
    public static SelectionDeliveryMode Decide(AiOutputKind kind, bool hasInput, bool stillForeground)
    {
        // Only a non-Draft output with an input present and the target still in front is injected;
        // any one failing condition sends it to the bubble.
        if (kind == AiOutputKind.Draft || !hasInput || !stillForeground)
            return SelectionDeliveryMode.Bubble;
        return SelectionDeliveryMode.Inject;
    }

    /// <summary>La bannière annonce la nature du texte.</summary>
    public static string Banner(AiOutputKind kind, bool question, bool imageOmitted)
    {
        // The question flag wins over the output kind. The image-omitted suffix is only shown for
        // answers.
        if (question)
            return imageOmitted ? "RÉPONSE DE L'IA · IMAGE NON ENVOYÉE" : "RÉPONSE DE L'IA";
        return kind == AiOutputKind.Draft ? "RÉDIGÉ PAR IA" : "RETOUCHÉ PAR IA";
    }
}
