// Stand-in for Easy Save 3 (ES3), which the game keeps its saves with: keys in JSON files in the
// game folder. Every open goes through ES3Stream.CreateStream, which opens the file exclusively;
// a file another copy holds fails as "Sharing violation on path ...", as the game's runtime says.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public class ES3Settings
{
    public string path;
    public ES3Settings(string path) => this.path = path;
}

public static class ES3
{
    static readonly JsonSerializerOptions options = new() { IncludeFields = true };

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.SerializeToNode(value, options);
        using var stream = ES3Internal.ES3Stream.CreateStream(new ES3Settings(filePath), ES3Internal.ES3FileMode.Write);
        using var writer = new Utf8JsonWriter(stream);
        keys.WriteTo(writer);
    }

    public static T Load<T>(string key, string filePath)
        => Read(filePath)[key] is { } node ? node.Deserialize<T>(options) : throw new ArgumentException($"Key \"{key}\" was not found in file \"{filePath}\"");

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    static JsonObject Read(string filePath)
    {
        using var stream = ES3Internal.ES3Stream.CreateStream(new ES3Settings(filePath), ES3Internal.ES3FileMode.Read);
        return stream == null || stream.Length == 0 ? new JsonObject() : JsonNode.Parse(stream).AsObject();
    }
}

namespace ES3Internal
{
    public enum ES3FileMode { Read, Write, Append }

    public abstract class ES3Stream
    {
        // A file that isn't there yet reads as null: nothing saved.
        public static Stream CreateStream(ES3Settings settings, ES3FileMode fileMode)
        {
            var path = Path.GetFullPath(settings.path);
            if (fileMode == ES3FileMode.Read && !File.Exists(path)) return null;
            try
            {
                return new FileStream(path, fileMode == ES3FileMode.Read ? FileMode.Open : fileMode == ES3FileMode.Write ? FileMode.Create : FileMode.Append,
                    fileMode == ES3FileMode.Read ? FileAccess.Read : FileAccess.Write, FileShare.None);
            }
            // Another process's lock: EWOULDBLOCK here, ERROR_SHARING_VIOLATION on Windows. (No
            // exception filter: the detour library can't copy one.)
            catch (IOException e)
            {
                if ((e.HResult & 0xFFFF) is 11 or 32) throw new IOException("Sharing violation on path " + path, e);
                throw;
            }
        }
    }
}

namespace Steamworks
{
    public enum RoomEnter { Success = 1, DoesntExist, NotAllowed, Full, Error }
}
