/*
 * Runs GltfLoader end to end over files written through Storage. A GLB loads from its URL and then
 * from the cache once the source is deleted, and a .gltf is cached together with the buffer and
 * image it names. The tests also cover refusing a relative URI that climbs out of the cache, a
 * cancelled token, loading without the cache, and OnFinishLoad firing only on success.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace NormeVan.Tests
{
    public class GltfLoaderTests
    {
        /// <summary>
        /// Builds the smallest GLB: a 12-byte header ("glTF", version 2, total length) and a JSON
        /// chunk header (length, "JSON"), followed by the JSON padded with spaces to a multiple of
        /// four. A 25-character JSON pads to 28, giving a total of 48.
        /// </summary>
        static byte[] Glb(string json)
        {
            byte[] chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
            return [.. Encoding.ASCII.GetBytes("glTF"), .. BitConverter.GetBytes(2), .. BitConverter.GetBytes(20 + chunk.Length),
                .. BitConverter.GetBytes(chunk.Length), .. Encoding.ASCII.GetBytes("JSON"), .. chunk];
        }

        static GltfLoader Loader() => new GameObject("Model").AddComponent<GltfLoader>();

        [Fact]
        public async Task LoadsAGlbFromTheUrlThenFromTheCacheAndReportsProgress()
        {
            byte[] glb = Glb("{\"nodes\":[{\"name\":\"Trunk\"}]}");
            string url = Storage.Put("models/tree.glb", glb);
            GltfLoader first = Loader();
            Assert.Equal(0f, first.getDownloadProgress());

            Assert.True(await first.LoadWithCancelationToken(url));
            Assert.Equal(1f, first.getDownloadProgress());
            // The cached file must hold exactly the bytes served.
            Assert.Equal(glb, File.ReadAllBytes(Storage.Cached("models/tree.glb")));

            // With the source gone, the second load can only succeed from the cache.
            File.Delete(Path.Combine(Storage.Root, "models/tree.glb"));
            GltfLoader second = Loader();
            Assert.True(await second.LoadWithCancelationToken(url));
            Assert.Equal("Trunk", second.transform.GetChild(0).gameObject.name);
        }

        [Fact]
        public async Task CachesAGltfWithItsFilesBesideItAndHttpUrisRewritten()
        {
            Storage.Put("models/house/house.bin", "buffer");
            Storage.Put("textures/wall.png", "image");
            // The image URI is absolute with a query; the cached .gltf is expected to name it
            // plainly "wall.png" and store it beside the model, not under textures.
            string url = Storage.Put("models/house/house.gltf", "{\"buffers\":[{\"uri\":\"house.bin\"}],\"images\":[{\"uri\":\""
                + Storage.Url + "textures/wall.png?v=2\"}],\"nodes\":[{\"name\":\"Walls\"}]}");

            Assert.True(await Loader().LoadWithCancelationToken(url));
            Assert.Equal("wall.png", (string)JObject.Parse(File.ReadAllText(Storage.Cached("models/house/house.gltf")))["images"][0]["uri"]);
            Assert.Equal("image", File.ReadAllText(Storage.Cached("models/house/wall.png")));
            Assert.Equal("buffer", File.ReadAllText(Storage.Cached("models/house/house.bin")));

            // Every source is deleted, so this load relies entirely on the cached .gltf, buffer
            // and image.
            Directory.Delete(Path.Combine(Storage.Root, "models/house"), true);
            File.Delete(Path.Combine(Storage.Root, "textures/wall.png"));
            Assert.True(await Loader().LoadWithCancelationToken(url));
        }

        [Fact]
        public async Task RefusesToCacheAUriOutsideTheCacheFolder()
        {
            Storage.Put("escape.png", "image");
            // "../../escape.png" from models/bad/ points at the storage root; the load still
            // succeeds, but the image must be refused with an error.
            string url = Storage.Put("models/bad/bad.gltf", "{\"images\":[{\"uri\":\"../../escape.png\"}]}");

            string errors = await Storage.Errors(async () => Assert.True(await Loader().LoadWithCancelationToken(url)));

            Assert.Contains("Image path outside of cache folder", errors);
            Assert.False(File.Exists(Storage.Cached("escape.png")));
        }

        [Fact]
        public async Task ACancelledTokenAnswersFalse()
        {
            string url = Storage.Put("models/late.glb", Glb("{}"));

            // The token is cancelled before the call, so no download result can count.
            Assert.False(await Loader().LoadWithCancelationToken(url, token: new CancellationToken(true)));
        }

        [Fact]
        public async Task LoadsWithoutTheCache()
        {
            string url = Storage.Put("models/plain.glb", Glb("{\"nodes\":[{\"name\":\"Leaf\"}]}"));
            GltfLoader loader = Loader();

            Assert.True(await loader.Load(url));

            Assert.Equal("Leaf", loader.transform.GetChild(0).gameObject.name);
            // Plain Load must leave no copy in the cache.
            Assert.False(File.Exists(Storage.Cached("models/plain.glb")));
        }

        [Fact]
        public async Task TellsSubscribersWhenAModelHasLoaded()
        {
            string url = Storage.Put("models/bush.glb", Glb("{}"));
            int finished = 0;
            Action onFinish = () => finished++;
            GltfLoader.OnFinishLoad += onFinish;
            try
            {
                // The missing model's error output is captured so that it does not reach the
                // console, and the event must not fire on failure.
                await Storage.Errors(() => Loader().LoadWithCancelationToken(Storage.Url + "models/none.glb"));
                Assert.Equal(0, finished);
                Assert.True(await Loader().LoadWithCancelationToken(url));
                Assert.Equal(1, finished);
            }
            finally
            {
                // The event is static, so the handler is removed to keep later loads from
                // counting.
                GltfLoader.OnFinishLoad -= onFinish;
            }
        }
    }
}
