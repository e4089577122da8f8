namespace WeldeRix;

/// <summary>
/// A PDF document, one page at a time.
///
/// A PDF is never rendered as a whole: each page is rasterised when it is shown, at exactly the
/// size the programme wants, and then moves through the same code as a picture. The document
/// itself stays open until the item is removed.
/// </summary>
internal sealed class PdfMedia : MediaItem
{
    private Windows.Data.Pdf.PdfDocument? document;
    private int page;

    private PdfMedia(string path, int programWidth, int programHeight) : base(path, programWidth, programHeight) { }

    /// <summary>Pages in the document.</summary>
    public int Pages => (int)(document?.PageCount ?? 0);

    /// <summary>The page shown, 1-based.</summary>
    public int Page => page + 1;

    public override string Detail => $"{page + 1} / {Pages}";

    /// <summary>
    /// Opens a document and shows its first page. <paramref name="path"/> is the file that was added, the PDF
    /// itself or a presentation; for a presentation <paramref name="pdf"/> names the PDF made from it.
    /// </summary>
    public static async Task<MediaItem> LoadAsync(string path, int programWidth, int programHeight, string? pdf = null)
    {
        var item = new PdfMedia(path, programWidth, programHeight);
        // For a presentation the pages come from the PDF made from it.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(pdf ?? path);
        item.document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);

        if (item.Pages == 0)
        {
            throw new InvalidDataException("the PDF has no pages");
        }

        await item.RenderAsync();
        return item;
    }

    public Task NextAsync() => ShowAsync(page + 1);

    public Task PreviousAsync() => ShowAsync(page - 1);

    private async Task ShowAsync(int index)
    {
        // Clamping makes Next on the last page and Previous on the first stay where they are.
        index = Math.Clamp(index, 0, Pages - 1);
        // The Picture check lets the first render through, since page already starts at zero.
        if (index == page && Picture is not null)
        {
            return;
        }

        page = index;
        await RenderAsync();
    }

    protected override async Task RenderAsync()
    {
        // The document is only set in LoadAsync, which rejects zero pages, so index zero exists.
        using var pdfPage = document!.GetPage((uint)page);

        // Max guards pages whose reported size rounds below one point. Fit with upscaling lets
        // small pages fill the programme.
        var (width, height) = ProgramGeometry.SourceSize(
            (int)Math.Max(1, pdfPage.Size.Width),
            (int)Math.Max(1, pdfPage.Size.Height),
            ProgramWidth, ProgramHeight, Framing.Fit, allowUpscale: true);

        using var pixels = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var options = new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
        };

        await pdfPage.RenderToStreamAsync(pixels, options);
        // Rendering leaves the position at the end; the decoder needs to read from the start.
        pixels.Seek(0);
        Picture = await DecodeAsync(pixels, ProgramWidth, ProgramHeight);
    }

    public override ValueTask DisposeAsync()
    {
        // Drop the document with the item rather than when the process exits.
        document = null;
        return base.DisposeAsync();
    }
}
