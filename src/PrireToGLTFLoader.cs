/*
 * Pulls 3D content from a server into a Unity scene through two loaders. AssetBundleLoader builds
 * a platform-specific bundle URL and reads the first "Hash:" line of its .manifest to get a
 * Hash128 that versions Unity's bundle cache. It then downloads the bundle, instantiates one
 * prefab under the owning MonoBehaviour's transform and unloads the bundle. GltfLoader extends
 * glTFast's GltfAsset: it maps a URL to a file under persistentDataPath/AnchorCaches, loads that
 * file when it exists, and otherwise loads from the network and writes the fetched glb bytes, or
 * the glTF JSON with its images and buffers, into that cache. Each loader reports progress from
 * the request or provider kept in a field during loading.
 */
#define USE_CONFIG
#define UseUnitaskAsync
using PeltavanVPS;
using PeltavanVPS.V1;
using PeltavanVPS.V3;


using Config;
using GLTFast;
using GLTFast.Loading;
using GLTFast.Runners;
using GLTFast.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Events;
using UnityEngine.Networking;
using GLTFast.Materials;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using Unity.Properties;
using Cysharp.Threading.Tasks;

namespace NormeVan
{
    /// <summary>
    /// Keeps one UnityWebRequest at a time in www, which is first the manifest request and then the
    /// bundle request. Every failure path disposes it and sets it to null, and so does the success
    /// path.
    /// </summary>
    public class AssetBundleLoader
    {
        /// <summary>
        /// Base URL without the platform postfix. When the postfixed manifest cannot be fetched,
        /// the loader falls back to this plain URL.
        /// </summary>
        private string bundleURL = "";
        /// <summary>
        /// Name of the asset to load from the bundle. When it is empty, the first asset name in the
        /// bundle is written back here, so later calls on the same loader reuse it.
        /// </summary>
        private string bundleName = "";

        /// <summary>
        /// Its transform becomes the parent of the instantiated prefab.
        /// </summary>
        MonoBehaviour masterMonoBehaviour;
        /// <summary>
        /// Read by getDownloadProgress while a load is in flight; it is null when no request
        /// exists.
        /// </summary>
        UnityWebRequest www = null;
        public AssetBundleLoader(MonoBehaviour monoBehaviour, string bundleUrl, string bundleName)
        {
            masterMonoBehaviour = monoBehaviour;
            bundleURL = bundleUrl;
            this.bundleName = bundleName;
        }
        public AssetBundleLoader(MonoBehaviour monoBehaviour)
        {
            masterMonoBehaviour = monoBehaviour;
        }
        /// <summary>
        /// Any exception thrown below ends here as a logged false with the request released. This
        /// includes cancellation through WithCancellation, and an index or null error while reading
        /// the manifest or bundle.
        /// </summary>
        public async UniTask<bool> LoadAsync(Action<GameObject> instantiateObject = null, bool instantiate = true, UnityAction callback = null, CancellationToken token = default)
        {
            try
            {
                // 執行異步下載和緩存
                return await DownloadAndCacheAsync(instantiateObject, instantiate, callback, token);
            }
            catch (Exception e)
            {
                Debug.Log("Exception " + e);
                this.www?.Dispose();
                this.www = null;
                return false;
            }
        }
        /// <summary>
        /// If instantiate is false, no asset is loaded from the bundle; the bundle is still
        /// downloaded, unloaded and callback is invoked.
        /// </summary>
        async UniTask<bool> DownloadAndCacheAsync(Action<GameObject> instantiateObject = null, bool instantiate = true, UnityAction callback = null, CancellationToken token = default )
        {
            string bundlePath = "";
            // In the Windows editor the standalone Windows postfix is used, and in the macOS
            // editor the iOS postfix. Players get their own postfix. On any platform not listed,
            // bundlePath stays the empty string.
            if (Application.isEditor && Application.platform == RuntimePlatform.WindowsEditor)
                bundlePath = this.bundleURL + Defines.standaloneWindows64Postfix;
            else if (Application.isEditor && Application.platform == RuntimePlatform.OSXEditor)
                bundlePath = this.bundleURL + Defines.iosPostfix;
            else
            {
                if (Application.platform == RuntimePlatform.Android)
                    bundlePath = this.bundleURL + Defines.androidPostfix;
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                    bundlePath = this.bundleURL + Defines.iosPostfix;
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                    bundlePath = this.bundleURL + Defines.webglPostfix;
                if (Application.platform == RuntimePlatform.WSAPlayerX86 || Application.platform == RuntimePlatform.WSAPlayerX64 || Application.platform == RuntimePlatform.WSAPlayerARM)
                    bundlePath = this.bundleURL + Defines.wsaPlayerPostfix;
                if (Application.platform == RuntimePlatform.WindowsPlayer)
                    bundlePath = this.bundleURL + Defines.standaloneWindows64Postfix;
                if (Application.platform == RuntimePlatform.OSXPlayer)
                    bundlePath = this.bundleURL + Defines.standaloneOSXPostfix;
            }

            {
                // Becomes false only when the manifest text lacks "ManifestFileVersion". In that
                // case the bundle is requested without a version hash.
                bool hasHash = true;
                // WebGL skips the Caching API and the manifest entirely and downloads the bundle
                // directly.
                if (Application.platform != RuntimePlatform.WebGLPlayer)
                {
                    // The Caching API is only used after Caching.ready turns true.
                    await UniTask.WaitUntil(() => Caching.ready);
                    if (!String.IsNullOrEmpty(this.bundleName))
                        Caching.ClearOtherCachedVersions(this.bundleName, Hash128.Parse("0"));
                    // The random query value makes each manifest URL different, so an HTTP cache
                    // cannot return an older manifest.
                    this.www = UnityWebRequest.Get(bundlePath + ".manifest?r=" + UnityEngine.Random.value * 9999999);
                    // A failed or thrown first attempt is ignored on purpose so the fallback below
                    // can try the URL without a postfix.
                    try
                    {
                        await www.SendWebRequest().WithCancellation(token);
                    }
                    catch { }
                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        // From here on bundlePath has no platform postfix, so the bundle itself is
                        // also fetched from the base URL.
                        bundlePath = this.bundleURL;
                        this.www.Dispose();
                        this.www = UnityWebRequest.Get(bundlePath + ".manifest?r=" + UnityEngine.Random.value * 9999999);
                        await www.SendWebRequest().WithCancellation(token);
                        if (www.result != UnityWebRequest.Result.Success)
                        {
                            Debug.LogError(String.Format("Asset Bundle Request fail with result:{0}. Error: {1}", www.result, www.error));
                            this.www.Dispose();
                            this.www = null;
                            return false;
                        }
                    }

                    Hash128 hash128 = new Hash128();
                    if (www.downloadHandler.text.Contains("ManifestFileVersion"))
                    {
                        // Takes the first line starting with "Hash:". For the line "  Hash: 9f2c",
                        // Trim gives "Hash: 9f2c", and Substring(5 + 1) skips "Hash:" and the
                        // space, leaving "9f2c". If no such line exists, FirstOrDefault yields
                        // null and Trim throws, which LoadAsync turns into false.
                        string hashRow = www.downloadHandler.text.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).
                            Where(x => x.Trim().StartsWith("Hash:")).ToArray().
                            FirstOrDefault().Trim();
                        hashRow = String.IsNullOrEmpty(hashRow) ? "" : hashRow.Substring("Hash:".Length + 1);
                        hash128 = Hash128.Parse(hashRow.Trim());
                        // IsVersionCached only logs here. Reusing the cached copy is left to
                        // GetAssetBundle, which receives the same hash.
                        if (hash128.isValid)
                        {
                            if (Caching.IsVersionCached(bundlePath, hash128))
                            {
                                Debug.Log("Bundle with this hash is already cached!");
                            }
                            else
                            {
                                Debug.Log("No cached version found for this hash..");
                            }
                        }
                        else
                        {
                            Debug.LogError("Invalid hash: " + hash128);
                            this.www.Dispose();
                            this.www = null;
                            return false;
                        }
                    }
                    else
                    {
                        hasHash = false;
                    }

                    // The manifest request is released before www is replaced by the bundle
                    // request.
                    this.www.Dispose();
                    if (hasHash)
                    {
                        bundlePath = bundlePath + "?r=" + UnityEngine.Random.value * 9999999;
                        // A CRC of 0 tells Unity not to check the CRC of the downloaded bundle.
                        this.www = UnityWebRequestAssetBundle.GetAssetBundle(bundlePath, hash128, 0);
                    }
                    else
                    {
                        // With no hash the request is unversioned, so it is not stored in Unity's
                        // bundle cache.
                        this.www = UnityWebRequestAssetBundle.GetAssetBundle(bundlePath);
                    }
                }
                else
                {
                    this.www = UnityWebRequestAssetBundle.GetAssetBundle(bundlePath);
                }

                // A timeout of 0 means the request never times out while running in the editor.
                if (Application.isEditor)
                    this.www.timeout = 0;

                await www.SendWebRequest().WithCancellation(token);

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError(String.Format("Asset Bundle Request fail with result:{0}. Error: {1}", www.result, www.error));
                    www.Dispose();
                    www = null;
                    return false;
                }
                else
                {
                    var loadedAssetBundles = AssetBundle.GetAllLoadedAssetBundles();
                    while (loadedAssetBundles.Where(loadedBundle => loadedBundle.name == bundlePath).Count() > 0)
                    {
                        await UniTask.Yield();
                    }


                    // A successful request can still yield no bundle, for example when the bytes
                    // are not an AssetBundle; this counts as failure.
                    AssetBundle bundle = DownloadHandlerAssetBundle.GetContent(www);
                    if (bundle == null)
                    {
                        Debug.LogError("Fail to get content with bundle: " + www.url);
                        this.www.Dispose();
                        this.www = null;
                        return false;
                    }


                    GameObject go = null;
                    if (instantiate)
                    {
                        if (bundleName == "")
                        {
                            // Throws if the bundle holds no assets; LoadAsync catches this and
                            // returns false.
                            bundleName = bundle.GetAllAssetNames()[0];
                        }

                        var operation = bundle.LoadAssetAsync<GameObject>(bundleName);
                        await operation.ToUniTask();

                        // If the asset is not a GameObject, nothing is instantiated, yet the
                        // method still returns true.
                        go = operation.asset as GameObject;
                        if (go != null)
                        {
                            // The clone goes under masterMonoBehaviour's transform.
                            // ReApplyShaders.Start runs on it before the caller's callback
                            // receives it.
                            GameObject instantiateGameObj = GameObject.Instantiate(go, masterMonoBehaviour.transform);
                            global::ReApplyShaders.Start(instantiateGameObj);
                            instantiateObject?.Invoke(instantiateGameObj);
                        }
                        operation = null;
                    }
                    this.www.Dispose();
                    this.www = null;
                    // Unused assets are freed first. The bundle is then unloaded with false, so
                    // the clone keeps the assets it already loaded.
                    await Resources.UnloadUnusedAssets();
                    await bundle.UnloadAsync(false);
                    bundle = null;
                    // Runs after the bundle is unloaded, even when instantiate was false or no
                    // GameObject was found.
                    callback?.Invoke();


                    return true;
                }
            }
        }
        /// <summary>
        /// Returns the progress of the current request, either the manifest or the bundle, so the
        /// value can restart between them. Returns 0 when no request is held.
        /// </summary>
        public float getDownloadProgress()
        {
            if (this.www != null)
            {
                return this.www.downloadProgress;
            }
            return 0.0f;
        }
    }

    public class GltfLoader : GLTFast.GltfAsset
    {
        /// <summary>
        /// Static, so one subscription hears successful loads from every GltfLoader instance.
        /// </summary>
        public static event Action OnFinishLoad = null;
        /// <summary>
        /// Set only by LoadWithCancelationToken; getDownloadProgress reads it, so progress stays 0
        /// for loads started through Load.
        /// </summary>
        NewDownloadProvider iDownloadProvider;
        /// <summary>
        /// Both branches do the same thing: await glTFast's base load and raise OnFinishLoad only
        /// when it returns true.
        /// </summary>
        public override async Task<bool> Load(string gltfUrl, IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
            bool res = false;

            if (Application.isPlaying)
            {
                res = await base.Load(gltfUrl, downloadProvider, deferAgent, materialGenerator, logger);
                if (res) OnFinishLoad?.Invoke();
                return res;
            }

            res = await base.Load(gltfUrl, downloadProvider, deferAgent, materialGenerator, logger);
            if (res) OnFinishLoad?.Invoke();

            return res;
        }
        /// <summary>
        /// Uses the disk cache first. If a cached load throws anything other than cancellation, the
        /// file is deleted so the next call downloads it again. On a cache miss a successful
        /// network load is saved: a path without ".gltf" is treated as binary and stores the
        /// provider's glbData, and anything else goes through SaveGltfToCache. Cancellation and
        /// exceptions leave success false, so OnFinishLoad is not raised.
        /// </summary>
        public async Task<bool> LoadWithCancelationToken(string gltfUrl, NewDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null, CancellationToken token = default)
        {
            if (downloadProvider == null) downloadProvider = new NewDownloadProvider();
            if (deferAgent == null) deferAgent = new TimeBudgetPerFrameDeferAgent();

            iDownloadProvider = downloadProvider;
            bool success = false;
            string CacheFile = GetCacheFile(gltfUrl);
            if (File.Exists(CacheFile))
            {
                Debug.Log("Load : " + CacheFile);
                try
                {
                    success = await LoadAsync(CacheFile, downloadProvider, deferAgent, materialGenerator, logger, token);
                }
                catch (OperationCanceledException oce)
                {
                }
                catch (Exception e)
                {
                    File.Delete(CacheFile);
                }
            }
            else
            {
                try
                {
                    Debug.Log("Load : " + gltfUrl);
                    success = await LoadAsync(gltfUrl, downloadProvider, deferAgent, materialGenerator, logger, token);
                    if (success)
                    {
                        if (!CacheFile.Contains(".gltf"))
                        {
                            SaveToCache(CacheFile, downloadProvider.glbData);
                            downloadProvider.glbData = null;
                        }
                        else
                            SaveGltfToCache(CacheFile, downloadProvider);
                    }
                }
                catch (OperationCanceledException oce)
                {
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            iDownloadProvider = downloadProvider;
            if (success) OnFinishLoad?.Invoke();
            return success;
        }

        /// <summary>
        /// Hands the base glTFast load and the token to
        /// AsyncExtension&lt;bool&gt;.FreeMainWhileAwait and returns its result. It calls base.Load
        /// directly rather than the override, so OnFinishLoad is not raised here.
        /// </summary>
        public async Task<bool> LoadAsync(string gltfUrl, IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null, CancellationToken token = default)
        {
            return await AsyncExtension<bool>.FreeMainWhileAwait(base.Load(gltfUrl, downloadProvider, deferAgent, materialGenerator, logger), token);
        }

        /// <summary>
        /// The glTF and every file it references are written into the folder that holds the cache
        /// file.
        /// </summary>
        void SaveGltfToCache(string CacheFile, NewDownloadProvider downloadProvider)
        {
            string directoryFolder = Path.GetDirectoryName(CacheFile);

            SaveAndClearGltfCache(directoryFolder, downloadProvider);
        }
        /// <summary>
        /// Handles each downloaded text whose key contains ".gltf" or ".glb" as glTF JSON. An http
        /// image or buffer URI is cut at "?" and reduced to its file name, so …/tex/a.png?v=2
        /// becomes a.png and the cached JSON points at a sibling file. Bytes are looked up in Datas
        /// by file name only and written next to the JSON, and then the rewritten JSON is saved.
        /// </summary>
        string SaveAndClearGltfCache(string directoryFolder, NewDownloadProvider downloadProvider)
        {
            if (!Directory.Exists(directoryFolder))
                Directory.CreateDirectory(directoryFolder);


            var datas = downloadProvider.Datas;
            foreach (KeyValuePair<string, string> kv in downloadProvider.Texts)
            {
                if (kv.Key.Contains(".gltf") || kv.Key.Contains(".glb"))
                {
                    string writeGltfFile = Path.Combine(directoryFolder, kv.Key);
                    // Keys that resolve outside the cache folder, such as ones with "..", are
                    // logged and skipped.
                    if (!IsInsideFolder(directoryFolder, writeGltfFile))
                    {
                        Debug.LogError("Cache path outside of cache folder: " + kv.Key);
                        continue;
                    }
                    JObject root = JObject.Parse(kv.Value);
                    JArray images = (JArray)root["images"];
                    JArray buffers = (JArray)root["buffers"];
                    string imageUri = "";
                    string bufferUri = "";

                    if (images != null)
                    {
                        foreach (var item in images)
                        {
                            string uri = item.Value<string>("uri");
                            if (!String.IsNullOrEmpty(uri))
                            {
                                if (uri.StartsWith("http"))
                                {
                                    var newUri = Path.GetFileName(uri.Split("?")[0]);
                                    imageUri = newUri;
                                    item["uri"] = newUri;
                                }
                                else
                                {
                                    imageUri = uri;
                                }
                            }
                            // If no earlier entry set imageUri, this resolves to the folder
                            // itself. That fails IsInsideFolder and is logged and skipped.
                            string writeImageFile = Path.Combine(directoryFolder, imageUri);
                            if (!IsInsideFolder(directoryFolder, writeImageFile))
                            {
                                Debug.LogError("Image path outside of cache folder: " + imageUri);
                                continue;
                            }
                            string writeImageDir = Path.GetDirectoryName(writeImageFile);
                            if (!String.IsNullOrEmpty(writeImageDir))
                            {
                                Directory.CreateDirectory(writeImageDir);
                            }
                            // Only files that the provider actually downloaded are written. A
                            // relative URI like sub/a.png is written under sub/ but looked up as
                            // "a.png".
                            if (datas.ContainsKey(Path.GetFileName(writeImageFile)))
                                File.WriteAllBytes(writeImageFile, datas[Path.GetFileName(writeImageFile)]);
                        }
                    }
                    if (buffers != null)
                    {
                        foreach (var item in buffers)
                        {
                            string uri = item.Value<string>("uri");
                            if (!String.IsNullOrEmpty(uri))
                            {
                                if (uri.StartsWith("http"))
                                {
                                    var newUri = Path.GetFileName(uri.Split("?")[0]);
                                    bufferUri = newUri;
                                    item["uri"] = newUri;
                                }
                                else
                                {
                                    bufferUri = uri;
                                }
                            }
                            string writeBufferFile = Path.Combine(directoryFolder, bufferUri);
                            if (!IsInsideFolder(directoryFolder, writeBufferFile))
                            {
                                Debug.LogError("Buffer path outside of cache folder: " + bufferUri);
                                continue;
                            }
                            string writeBufferDir = Path.GetDirectoryName(writeBufferFile);
                            if (!String.IsNullOrEmpty(writeBufferDir))
                            {
                                Directory.CreateDirectory(writeBufferDir);
                            }
                            if (datas.ContainsKey(Path.GetFileName(writeBufferFile)))
                                File.WriteAllBytes(writeBufferFile, datas[Path.GetFileName(writeBufferFile)]);
                        }
                    }
                    File.WriteAllText(writeGltfFile, root.ToString());
                }
            }
            // Both dictionaries are emptied even for entries that were skipped or never written.
            downloadProvider.Datas.Clear();
            downloadProvider.Texts.Clear();
            return directoryFolder;
        }

        /// <summary>
        /// A trailing separator is added before comparing, so folder /c/a does not accept /c/ab/x,
        /// because "/c/a/" is not its prefix. GetFullPath resolves ".." first. The comparison is
        /// ordinal and case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }

        protected void SaveToCache(string CacheFile, byte[] data)
        {
            if (File.Exists(CacheFile))
                File.Delete(CacheFile);

            File.WriteAllBytes(CacheFile, data);
        }
        protected string GetCacheFile(string url)
        {
            string cacheFolder = Application.persistentDataPath;

            cacheFolder = Path.Combine(cacheFolder, "AnchorCaches");
            if (!Directory.Exists(cacheFolder))
                Directory.CreateDirectory(cacheFolder);

            // Requires Defines.hostDomain to occur exactly once in the URL. Otherwise the
            // AnchorCaches folder itself is returned, and File.Exists on it is false, so the
            // caller downloads.
            string[] hostSplits = url.Split(Defines.hostDomain, StringSplitOptions.None);
            if (hostSplits.Length != 2)
            {
                Debug.Log("Something wrong with the storage!!!");
                return cacheFolder;
            }
            string[] paths = hostSplits[1].Split("/", StringSplitOptions.None);

            // Every path segment except the last becomes a nested folder. For the remainder
            // "models/a/b.glb" this creates AnchorCaches/models/a, and the file name b.glb comes
            // from the URL below.
            for (int i = 0; i < paths.Length - 1; i++)
            {
                cacheFolder = Path.Combine(cacheFolder, paths[i]);
                if (!Directory.Exists(cacheFolder))
                    Directory.CreateDirectory(cacheFolder);
            }

            string onlyFileName = Path.GetFileName(url);
            return Path.Combine(cacheFolder, onlyFileName);
        }

        /// <summary>
        /// Returns the provider's per-file progress, or 0 before any LoadWithCancelationToken has
        /// run.
        /// </summary>
        public float getDownloadProgress()
        {
            if (iDownloadProvider != null)
            {
                return iDownloadProvider.getFileDownloadProgress();
            }
            return 0.0f;
        }
    }


}
