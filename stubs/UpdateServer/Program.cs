// Stand-in for the game's update backend (a game's server, not rebuilt). It listens on 127.0.0.1 and
// computes its answers from what it is sent and from the folder it serves:
//   settings.json   LatestVersion, UpgradeUrl, Unavailable (region -> reason)
//   files/<key>     the published files, named by the client's keys (CompressedAssets, Linux_ui, ...)
//   patches/<key>.<sha1>  a bsdiff patch from the file with that SHA1 to files/<key>
// Usage: UpdateServer <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace UpdateServer
{
    /// <summary>
    /// Start binds the prefix and hands the listener to a background thread that answers one
    /// request at a time until the listener stops; a failed answer is logged and sent as 500. A GET
    /// returns the file at that path under the folder, or 404. A POST reads settings.json afresh,
    /// parses the body as JSON and routes by path to the app-state, version or asset answer; any
    /// other path gives 404. Asset answers compare SHA1s case-insensitively and give the MD5 and
    /// size of what is served.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Update server on http://127.0.0.1:" + args[0] + "/ serving " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, Path.GetFullPath(folder))) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context, folder);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var path = context.Request.Url.AbsolutePath;
            byte[] body;
            if (context.Request.HttpMethod == "GET")
            {
                var file = Path.Combine(folder, path.TrimStart('/'));
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                body = File.ReadAllBytes(file);
            }
            else
            {
                var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "settings.json")));
                var request = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var answer = path switch
                {
                    "/state/checkappstate" => AppState(settings, request),
                    "/update/versionupdate" => VersionUpdate(settings, request),
                    "/update/assetupdate" => AssetUpdate(folder, request, "http://" + context.Request.Url.Authority),
                    _ => null
                };
                if (answer == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                body = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json";
            }

            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
        }

        private static JsonObject AppState(JsonNode settings, JsonNode request)
        {
            var reason = (string)settings["Unavailable"]?[(string)request["region"] ?? ""];
            return new JsonObject { ["Available"] = reason == null, ["Reason"] = reason };
        }

        private static JsonObject VersionUpdate(JsonNode settings, JsonNode request)
        {
            var upgrade = Version.Parse((string)request["version"]) < Version.Parse((string)settings["LatestVersion"]);
            return new JsonObject { ["Upgrade"] = upgrade, ["Url"] = upgrade ? (string)settings["UpgradeUrl"] : null };
        }

        /// <summary>
        /// Lists each published file whose SHA1 differs from the client's, or that the client lacks;
        /// a patch from the client's SHA1 is sent in its place where the folder has one.
        /// </summary>
        private static JsonObject AssetUpdate(string folder, JsonNode request, string baseUrl)
        {
            var downloadList = new JsonObject();
            long totalSize = 0;
            var filesFolder = Path.Combine(folder, "files");
            foreach (var file in Directory.Exists(filesFolder) ? Directory.GetFiles(filesFolder) : new string[0])
            {
                var key = Path.GetFileName(file);
                var clientSha1 = (string)request["fileMaps"]?[key];
                var sha1 = Hash(SHA1.HashData, file);
                if (string.Equals(clientSha1, sha1, StringComparison.OrdinalIgnoreCase)) continue;

                var patch = Path.Combine(folder, "patches", key + "." + clientSha1?.ToLowerInvariant());
                var served = clientSha1 != null && File.Exists(patch) ? patch : file;
                var size = new FileInfo(served).Length;
                var entry = new JsonObject
                {
                    ["url"] = baseUrl + "/" + Path.GetRelativePath(folder, served).Replace('\\', '/'),
                    ["md5"] = Hash(MD5.HashData, served),
                    ["size"] = size
                };
                if (served == patch)
                {
                    entry["patch"] = true;
                    entry["newSha1"] = sha1;
                }

                downloadList[key] = entry;
                totalSize += size;
            }

            return new JsonObject { ["totalSize"] = totalSize, ["downloadList"] = downloadList };
        }

        private static string Hash(Func<byte[], byte[]> hashData, string file)
        {
            return Convert.ToHexStringLower(hashData(File.ReadAllBytes(file)));
        }
    }
}
