using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace WeldeRix;

/// <summary>
/// Slides from PowerPoint files, shown as the pages of a PDF that a presentation program on this
/// PC makes: PowerPoint when it is installed, otherwise LibreOffice. The PDF is kept in the data
/// folder under the file's name, size and date, so only the first time takes a while and a changed
/// presentation is made again.
/// </summary>
internal static class Presentations
{
    public static readonly string[] Extensions = [".pptx", ".ppt", ".pptm", ".ppsx", ".pps", ".odp"];

    private static readonly Lazy<bool> PowerPoint = new(() => Type.GetTypeFromProgID("PowerPoint.Application") is not null);

    private static readonly Lazy<string?> LibreOffice = new(() =>
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "LibreOffice", "program", "soffice.exe"))
            .FirstOrDefault(File.Exists));

    public static bool IsPresentation(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The program that makes the slides, or empty when this PC has none.</summary>
    public static string Converter => PowerPoint.Value ? "PowerPoint" : LibreOffice.Value is not null ? "LibreOffice" : "";

    /// <summary>The PDF of a presentation, made now unless it was made before from the same file.</summary>
    public static async Task<string> ToPdfAsync(string path)
    {
        var source = new FileInfo(path);
        var folder = Path.Combine(AppConfig.DataDirectory, "Slides");
        Directory.CreateDirectory(folder);
        var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{source.FullName.ToLowerInvariant()}|{source.Length}|{source.LastWriteTimeUtc.Ticks}")))[..16];
        var pdf = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + "-" + version + ".pdf");
        if (File.Exists(pdf)) return pdf;

        var converter = Converter;
        if (converter.Length == 0)
            throw new InvalidOperationException("showing slides needs PowerPoint or LibreOffice. You can also save the presentation as a PDF and add that.");
        Log.Info($"Making slides of {source.Extension} with {converter}");
        // Written under another name and renamed when whole, so a conversion cut short is never
        // taken for a finished one.
        var making = Path.Combine(folder, version + ".making.pdf");
        if (converter == "PowerPoint") await Task.Run(() => WithPowerPoint(source.FullName, making));
        else await WithLibreOfficeAsync(LibreOffice.Value!, source.FullName, making, folder);
        File.Move(making, pdf, overwrite: true);
        return pdf;
    }

    /// <summary>PowerPoint through its automation object, read-only and without a window.</summary>
    private static void WithPowerPoint(string source, string pdf)
    {
        const int True = -1, False = 0, SaveAsPdf = 32;   // msoTrue, msoFalse, ppSaveAsPDF
        dynamic application = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application", throwOnError: true)!)!;
        dynamic deck = application.Presentations.Open(source, True, False, False);
        try { deck.SaveAs(pdf, SaveAsPdf); }
        finally
        {
            deck.Close();
            // A PowerPoint someone already had open is theirs: only the one started here is closed.
            if (application.Presentations.Count == 0 && application.Visible == False) application.Quit();
        }
    }

    /// <summary>
    /// LibreOffice without a window, in a profile of its own so a LibreOffice already open doesn't
    /// swallow the request.
    /// </summary>
    private static async Task WithLibreOfficeAsync(string soffice, string source, string pdf, string folder)
    {
        var work = Directory.CreateDirectory(Path.Combine(folder, Path.GetFileNameWithoutExtension(pdf))).FullName;
        var start = new ProcessStartInfo(soffice) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "-env:UserInstallation=" + new Uri(Path.Combine(folder, "LibreOffice")).AbsoluteUri,
                     "--headless", "--convert-to", "pdf", "--outdir", work, source })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("LibreOffice didn't start");
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("LibreOffice took too long to make the slides");
        }
        var made = Path.Combine(work, Path.GetFileNameWithoutExtension(source) + ".pdf");
        if (!File.Exists(made)) throw new InvalidDataException("LibreOffice couldn't make slides of this file");
        File.Move(made, pdf, overwrite: true);
        Directory.Delete(work, recursive: true);
    }
}
