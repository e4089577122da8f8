namespace WeldeRix;

/// <summary>
/// An ordinary picture. The whole file is decoded once when the item loads and the frame kept;
/// recalling it is a matter of reading that frame again.
/// </summary>
internal sealed class StillMedia : MediaItem
{
    /// <summary>
    /// Private so an item can only be had through LoadAsync, which returns it already decoded.
    /// </summary>
    private StillMedia(string path, int programWidth, int programHeight) : base(path, programWidth, programHeight) { }

    public static async Task<MediaItem> LoadAsync(string path, int programWidth, int programHeight)
    {
        var item = new StillMedia(path, programWidth, programHeight);
        await item.RenderAsync();
        return item;
    }

    protected override async Task RenderAsync()
    {
        // FilePath comes from the base constructor; the file is opened fresh each render.
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(FilePath);
        using var stream = await file.OpenReadAsync();
        Picture = await DecodeAsync(stream, ProgramWidth, ProgramHeight);
    }
}
