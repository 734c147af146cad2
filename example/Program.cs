// The start: plays Unity's part and no more. `gltf URL` loads a glTF or GLB model through GltfLoader and its
// cache; `bundle URL [NAME]` loads an asset bundle under a host with AssetBundleLoader.
using System;
using System.Threading.Tasks;
using NormeVan;
using UnityEngine;

class Host : MonoBehaviour { }

static class Program
{
    static async Task<int> Main(string[] args)
    {
        if (args.Length < 2 || (args[0] != "gltf" && args[0] != "bundle"))
        {
            Console.Error.WriteLine("usage: gltf URL | bundle URL [NAME]");
            return 2;
        }
        bool success;
        float progress = 0;
        Transform host;
        if (args[0] == "gltf")
        {
            GltfLoader loader = new GameObject("Model").AddComponent<GltfLoader>();
            success = await loader.LoadWithCancelationToken(args[1]);
            progress = loader.getDownloadProgress();
            host = loader.transform;
        }
        else
        {
            Host master = new GameObject("Host").AddComponent<Host>();
            host = master.transform;
            AssetBundleLoader loader = new AssetBundleLoader(master, args[1], args.Length > 2 ? args[2] : "");
            success = await loader.LoadAsync(copy => progress = loader.getDownloadProgress());
        }
        Console.WriteLine("Loaded: " + success);
        for (int i = 0; i < host.childCount; i++)
            Console.WriteLine("Under " + host.gameObject.name + ": " + host.GetChild(i).gameObject.name);
        Console.WriteLine("Download progress: " + progress);
        return success ? 0 : 1;
    }
}
