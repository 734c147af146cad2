// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events): plain scene objects, settings, logging and
// asset bundles, with only the members that the scripts call, so that they run outside Unity. Nothing is
// rendered; a stand-in asset bundle is a plain text file naming one asset a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Copies only names and the child hierarchy, giving each copy just a new Transform.
            // Unity clones every component of the original, which this stub does not.
            GameObject copy = ((GameObject)(Object)original).Copy();
            copy.name += "(Clone)";
            copy.transform.parent = parent;
            return (T)(Object)copy;
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject(name);
            foreach (Transform child in transform.children)
                child.gameObject.Copy().transform.parent = copy.transform;
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> player = new Dictionary<string, Shader>();

        // The player's shader of that name; this stand-in player holds every shader that is asked for.
        public static Shader Find(string name)
        {
            if (!player.TryGetValue(name, out Shader shader))
                player[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    [Serializable]
    public struct Vector3
    {
        public float x, y, z;
    }

    [Serializable]
    public struct Color
    {
        public float r, g, b, a;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public enum RuntimePlatform
    {
        OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer,
        WebGLPlayer, WSAPlayerX86, WSAPlayerX64, WSAPlayerARM
    }

    // The host (Unity, or here the example and the tests) sets the platform and the data folder.
    public static class Application
    {
        public static RuntimePlatform platform = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NormeVan");
        public static bool isEditor => false;
        public static bool isPlaying => true;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static float value => random.NextSingle();
    }

    public record struct Hash128
    {
        string hex;

        public static Hash128 Parse(string hashString)
        {
            bool hexDigits = hashString.Length <= 32 && hashString.All(Uri.IsHexDigit);
            return new Hash128 { hex = hexDigits ? hashString.ToLowerInvariant().PadLeft(32, '0') : null };
        }

        public bool isValid => hex != null && hex.Any(digit => digit != '0');

        public override string ToString() => hex ?? new string('0', 32);
    }

    // Remembers the bundle URLs (without query) and hashes that were fetched.
    public static class Caching
    {
        static readonly List<(string url, Hash128 hash)> cached = new List<(string url, Hash128 hash)>();

        public static bool ready => true;

        public static bool IsVersionCached(string url, Hash128 hash) => cached.Contains((url, hash));

        public static void ClearOtherCachedVersions(string assetBundleName, Hash128 hash)
        {
            cached.RemoveAll(entry => Path.GetFileName(entry.url) == assetBundleName && entry.hash != hash);
        }

        internal static void Remember(string url, Hash128 hash)
        {
            if (!IsVersionCached(url, hash))
                cached.Add((url, hash));
        }
    }

    public class AsyncOperation
    {
        internal readonly Task task;

        internal AsyncOperation(Task task)
        {
            this.task = task;
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; }

        internal AssetBundleRequest(Object asset) : base(Task.CompletedTask)
        {
            this.asset = asset;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Completes at once without freeing anything, while Unity unloads assets that nothing
        /// references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(Task.CompletedTask);
    }

    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly string[] assetNames;

        internal AssetBundle(string name, string text)
        {
            this.name = name;
            assetNames = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            loaded.Add(this);
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded;

        public string[] GetAllAssetNames() => assetNames;

        /// <summary>
        /// Any name listed exactly gives a new empty GameObject whatever T is, and an unlisted name
        /// gives a null asset; Unity loads the stored asset of type T.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) => new AssetBundleRequest(assetNames.Contains(name) ? new GameObject(name) : null);

        /// <summary>
        /// unloadAllLoadedObjects is ignored here; in Unity, true also destroys the objects already
        /// loaded from the bundle.
        /// </summary>
        public AsyncOperation UnloadAsync(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            return new AsyncOperation(Task.CompletedTask);
        }
    }
}
