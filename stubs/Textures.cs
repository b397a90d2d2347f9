// Stand-in for Unity's textures, materials, renderers and web requests for textures. A texture
// holds no pixels: only its size and the name of the picture in it, which copies carry over.
using System;
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public override string ToString() => $"{name} {width}x{height}";
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
        }

        // Reads back what the active render texture holds.
        public void ReadPixels(Rect source, int destX, int destY) => name = RenderTexture.active?.name ?? "";

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        RenderTexture(int width, int height) { this.width = width; this.height = height; }
        public static RenderTexture GetTemporary(int width, int height) => new(width, height);
        /// <summary>
        /// Unity returns the texture to a pool that later GetTemporary calls of the same size
        /// reuse. Here it is destroyed, and GetTemporary always makes a new one.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => dest.name = source.name;
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public class MeshRenderer : Component
    {
        public Material[] materials { get; set; } = Array.Empty<Material>();
        /// <summary>
        /// Returns the renderer's first material itself. Unity's Renderer.material instead hands
        /// back a copy made for this renderer, so changes made through it here also reach every
        /// other holder of that material.
        /// </summary>
        public Material material => materials[0];
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        internal Texture2D texture;
        public static Texture2D GetContent(UnityWebRequest request) => ((DownloadHandlerTexture)request.downloadHandler).texture;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string url;
        public DownloadHandler downloadHandler { get; internal set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        // Reads a file:/// URL on a worker thread; the operation is done once the picture's size is known.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(() =>
            {
                var path = Uri.UnescapeDataString(url["file:///".Length..]);
                if (!path.StartsWith("/") && !Path.IsPathRooted(path)) path = "/" + path;
                try
                {
                    var (w, h) = Size(File.ReadAllBytes(path));
                    if (w <= 0 || h <= 0) { result = Result.DataProcessingError; error = "Failed to decode the picture"; }
                    else
                    {
                        ((DownloadHandlerTexture)downloadHandler).texture = new Texture2D(w, h) { name = Path.GetFileName(path) };
                        result = Result.Success;
                    }
                }
                catch (IOException e) { result = Result.ConnectionError; error = "Cannot connect to destination host: " + e.Message; }
                catch (UnauthorizedAccessException e) { result = Result.ConnectionError; error = "Cannot connect to destination host: " + e.Message; }
                op.isDone = true;
            });
            return op;
        }

        // A PNG's size sits in its IHDR chunk; a JPEG's in its start-of-frame marker.
        static (int, int) Size(byte[] b)
        {
            int Big(int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = v << 8 | b[at + i]; return v; }
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return (Big(16, 4), Big(20, 4));
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return (0, 0);
            for (int at = 2; at + 9 < b.Length && b[at] == 0xFF;)
            {
                int marker = b[at + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) return (Big(at + 7, 2), Big(at + 5, 2));
                at += 2 + Big(at + 2, 2);
            }
            return (0, 0);
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new() { url = uri, downloadHandler = new DownloadHandlerTexture() };
    }
}
