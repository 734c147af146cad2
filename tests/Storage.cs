using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Config;
using UnityEngine;
using Xunit;

// The settings and the console are shared by the whole program, as in Unity: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeVan.Tests
{
    /// <summary>
    /// The storage host: a temporary folder served over http on this machine, with Defines.hostDomain and the
    /// persistent data path pointed at it.
    /// </summary>
    static class Storage
    {
        public static readonly string Root = Directory.CreateTempSubdirectory("normevan").FullName;
        public static readonly string Url;

        static Storage()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    string file = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file))
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                    context.Response.Close();
                }
            });
            Defines.hostDomain = Url;
            Application.persistentDataPath = Path.Combine(Root, "persistent");
        }

        public static string Put(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

        public static string Put(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path)));
            File.WriteAllBytes(Path.Combine(Root, path), data);
            return Url + path;
        }

        public static string Cached(string path) => Path.Combine(Application.persistentDataPath, "AnchorCaches", path);

        /// <summary>What the scripts log as errors while the action runs.</summary>
        public static async Task<string> Errors(Func<Task> action)
        {
            TextWriter console = Console.Error;
            StringWriter errors = new StringWriter();
            Console.SetError(errors);
            try
            {
                await action();
            }
            finally
            {
                Console.SetError(console);
            }
            return errors.ToString();
        }
    }
}
