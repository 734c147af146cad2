using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using GLTFast.Loading;
using UnityEngine.Networking;

namespace NormeVan
{
    /// <summary>
    /// Fetches each file of a glTF model through UnityWebRequest and keeps what it fetched for GltfLoader's
    /// cache: a .glb's bytes, a .gltf's text and every other file's bytes, keyed by file name without query.
    /// </summary>
    public class NewDownloadProvider : IDownloadProvider
    {
        /// <summary>
        /// Holds only the most recent .glb fetched; a second one replaces it.
        /// </summary>
        public byte[] glbData;
        public Dictionary<string, string> Texts = new Dictionary<string, string>();
        public Dictionary<string, byte[]> Datas = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds only the latest request, so progress describes the file now or last fetched, not
        /// the whole model.
        /// </summary>
        UnityWebRequest www;

        public async Task<IDownload> Request(Uri url)
        {
            UnityWebRequest request = UnityWebRequest.Get(url.OriginalString);
            www = request;
            await request.SendWebRequest();
            Download download = new Download(request);
            // A failed fetch stores nothing, but it is still returned so that the importer sees
            // Success false and the error.
            if (download.Success)
            {
                // Drops the query before taking the last path segment, so
                // "…/textures/wall.png?v=2" is keyed "wall.png". A later file with the same name
                // from another folder replaces the earlier entry.
                string fileName = Path.GetFileName(url.OriginalString.Split("?")[0]);
                if (fileName.EndsWith(".glb"))
                    glbData = download.Data;
                else if (fileName.EndsWith(".gltf"))
                    Texts[fileName] = download.Text;
                else
                    Datas[fileName] = download.Data;
            }
            return download;
        }

        public float getFileDownloadProgress()
        {
            return www != null ? www.downloadProgress : 0.0f;
        }

        class Download : IDownload
        {
            public bool Success { get; }
            public string Error { get; }
            public byte[] Data { get; }
            /// <summary>
            /// Decodes Data as UTF-8 on every read instead of keeping a string.
            /// </summary>
            public string Text => Encoding.UTF8.GetString(Data);

            public Download(UnityWebRequest request)
            {
                Success = request.result == UnityWebRequest.Result.Success;
                Error = request.error;
                Data = request.downloadHandler.data;
            }
        }
    }
}
