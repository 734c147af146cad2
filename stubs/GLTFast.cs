// Stand-in for glTFast (GLTFast, GLTFast.Loading, GLTFast.Logging, GLTFast.Materials): GltfAsset fetches a glTF
// or GLB file, and the buffers and images that a .gltf names, through a download provider, and makes one
// child GameObject per node. Not the importer: no mesh, material or texture is built.
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Materials;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Cysharp.Threading.Tasks;

namespace GLTFast.Loading
{
    public interface IDownload
    {
        bool Success { get; }
        string Error { get; }
        byte[] Data { get; }
        string Text { get; }
    }

    public interface IDownloadProvider
    {
        Task<IDownload> Request(Uri url);
    }
}

namespace GLTFast.Logging
{
    public interface ICodeLogger { }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator { }
}

namespace GLTFast
{
    public interface IDeferAgent { }

    public class TimeBudgetPerFrameDeferAgent : IDeferAgent { }

    public class GltfAsset : MonoBehaviour
    {
        /// <summary>
        /// deferAgent, materialGenerator and logger are ignored in this stub, while glTFast uses
        /// them to spread import work over frames, build materials and report messages.
        /// </summary>
        public virtual async Task<bool> Load(string url, IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
            downloadProvider ??= new PlainDownloadProvider();
            Uri uri = Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) ? absolute : new Uri(url, UriKind.Relative);
            IDownload download = await downloadProvider.Request(uri);
            if (!download.Success)
            {
                Debug.LogError("Download of " + url + " failed: " + download.Error);
                return false;
            }
            byte[] data = download.Data;
            bool glb = data.Length >= 20 && Encoding.ASCII.GetString(data, 0, 4) == "glTF";
            JObject root = JObject.Parse(glb ? Encoding.UTF8.GetString(data, 20, BitConverter.ToInt32(data, 12)) : download.Text);
            if (!glb)
            {
                foreach (JToken item in new[] { "buffers", "images" }.SelectMany(key => root[key] ?? new JArray()))
                {
                    string itemUri = item.Value<string>("uri");
                    if (String.IsNullOrEmpty(itemUri) || itemUri.StartsWith("data:"))
                        continue;
                    Uri resolved = new Uri(itemUri, UriKind.RelativeOrAbsolute);
                    IDownload part = await downloadProvider.Request(uri.IsAbsoluteUri && !resolved.IsAbsoluteUri ? new Uri(uri, resolved) : resolved);
                    if (!part.Success)
                    {
                        Debug.LogError("Download of " + itemUri + " failed: " + part.Error);
                        return false;
                    }
                }
            }
            // Every node becomes a direct child of this object, in array order, ignoring the node
            // hierarchy and scenes; glTFast instead instantiates the scene's node tree.
            JArray nodes = root["nodes"] as JArray ?? new JArray();
            for (int i = 0; i < nodes.Count; i++)
                new GameObject(nodes[i].Value<string>("name") ?? "Node" + i).transform.parent = transform;
            return true;
        }

        class PlainDownloadProvider : IDownloadProvider
        {
            public async Task<IDownload> Request(Uri url)
            {
                UnityWebRequest www = UnityWebRequest.Get(url.OriginalString);
                await www.SendWebRequest();
                return new PlainDownload(www);
            }
        }

        record PlainDownload(UnityWebRequest www) : IDownload
        {
            public bool Success => www.result == UnityWebRequest.Result.Success;
            public string Error => www.error;
            public byte[] Data => www.downloadHandler.data;
            public string Text => www.downloadHandler.text;
        }
    }
}
