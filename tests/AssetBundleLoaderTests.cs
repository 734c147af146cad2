using System.Threading.Tasks;
using Config;
using UnityEngine;
using Xunit;

namespace NormeVan.Tests
{
    public class AssetBundleLoaderTests
    {
        class Host : MonoBehaviour { }

        /// <summary>
        /// Writes a manifest with the given value under AssetFileHash and a bundle naming Cube and
        /// Sphere; the bundle's returned URL is what the loader is given.
        /// </summary>
        static string Bundle(string path, string hash)
        {
            Storage.Put(path + ".manifest", "ManifestFileVersion: 0\nHashes:\n  AssetFileHash:\n    Hash: " + hash + "\n");
            return Storage.Put(path, "Cube\nSphere\n");
        }

        [Fact]
        public async Task LoadsThePlatformsBundleUnderTheHostAndReportsProgress()
        {
            Application.platform = RuntimePlatform.Android;
            // Only the Android-postfixed file exists while the loader gets the URL without the
            // postfix, so success shows that the postfix was appended.
            Bundle("bundles/shapes" + Defines.androidPostfix, "5d1a6e0c1f2b3a4958677685940a1b2c");
            Host host = new GameObject("Host").AddComponent<Host>();
            AssetBundleLoader loader = new AssetBundleLoader(host, Storage.Url + "bundles/shapes", "");
            GameObject copy = null;
            float progress = 0;
            bool called = false;

            // With an empty asset name, the test expects the first listed asset, Cube, as a clone
            // under the host, with progress already 1 inside the callback.
            Assert.True(await loader.LoadAsync(go => { copy = go; progress = loader.getDownloadProgress(); }, true, () => called = true));

            Assert.Equal("Cube(Clone)", copy.name);
            Assert.Same(copy.transform, host.transform.GetChild(0));
            Assert.Equal(1f, progress);
            Assert.True(called);
        }

        [Fact]
        public async Task FallsBackToThePlainUrlAndLoadsTheNamedAsset()
        {
            Application.platform = RuntimePlatform.Android;
            // The leading zeros still leave a valid Hash128, since one digit is nonzero; with no
            // postfixed file, the load must fall back to this URL.
            string url = Bundle("bundles/tools", "00000000000000000000000000000abc");
            Host host = new GameObject("Host").AddComponent<Host>();

            Assert.True(await new AssetBundleLoader(host, url, "Sphere").LoadAsync());

            Assert.Equal("Sphere(Clone)", host.transform.GetChild(0).gameObject.name);
        }

        [Fact]
        public async Task AnswersFalseOnAMissingBundleOrAnInvalidHash()
        {
            Application.platform = RuntimePlatform.Android;
            Host host = new GameObject("Host").AddComponent<Host>();
            // "not-a-hash" fails the hex check in Hash128.Parse, so the manifest yields an invalid
            // hash.
            string broken = Bundle("bundles/broken", "not-a-hash");

            string errors = await Storage.Errors(async () =>
            {
                Assert.False(await new AssetBundleLoader(host, Storage.Url + "bundles/missing", "").LoadAsync());
                Assert.False(await new AssetBundleLoader(host, broken, "").LoadAsync());
            });

            Assert.Contains("Asset Bundle Request fail", errors);
            Assert.Contains("Invalid hash", errors);
            Assert.Equal(0, host.transform.childCount);
        }

        [Fact]
        public void ReApplyShadersGivesEachMaterialThePlayersShaderOfItsName()
        {
            GameObject root = new GameObject("Root");
            GameObject child = new GameObject("Child");
            child.transform.parent = root.transform;
            Material material = new Material { shader = new Shader { name = "Standard" } };
            child.AddComponent<Renderer>().sharedMaterials = new[] { material };

            ReApplyShaders.Start(root);

            Assert.Same(Shader.Find("Standard"), material.shader);
        }
    }
}
