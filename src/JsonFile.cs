using System.Text.Json;

namespace WeldeRix;

/// <summary>
/// A file of preferences kept as JSON in the data folder. A missing or unreadable file counts as a first start:
/// every value takes its default.
/// </summary>
internal static class JsonFile
{
    /// <summary>The file's contents, or the defaults when it is missing, unreadable or not <paramref name="whole"/>.</summary>
    public static T Load<T>(string name, JsonSerializerOptions json, Func<T, bool> whole) where T : new()
    {
        var path = Path.Combine(AppConfig.DataDirectory, name);
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<T>(File.ReadAllText(path), json) is { } value && whole(value))
                return value;
        }
        catch (Exception exception)
        {
            Log.Warn($"{name} unreadable, starting with defaults: {exception.Message}");
        }
        return new T();
    }

    /// <summary>Writes the file; a failure is logged and the program goes on with what it has.</summary>
    public static void Save<T>(string name, T value, JsonSerializerOptions json)
    {
        var path = Path.Combine(AppConfig.DataDirectory, name);
        try
        {
            Directory.CreateDirectory(AppConfig.DataDirectory);
            // Written beside and then moved over, so a crash mid-write leaves the old file whole.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, json));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception exception)
        {
            Log.Error($"Couldn't save {name}", exception);
        }
    }
}
