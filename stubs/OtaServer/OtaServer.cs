// Stand-in for the update server that ConfigUpdateTool checks: the real server can't be had here.
// It publishes one package, PACKAGE_DIR zipped into PACKAGE_DIR.zip, answers the tool's POST with
// data_exist and update_info (latest_version, update_url, update_hash, update_size), and serves
// the zip on GET as it is on disk at that moment.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace OtaServer
{
    public class UpdateServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string packageDir;
        private readonly string zipPath;
        private readonly string version;
        private string updateHash;
        private long updateSize;

        public UpdateServer(int port, string packageDir, string version)
        {
            prefix = "http://127.0.0.1:" + port + "/";
            this.packageDir = Path.GetFullPath(packageDir).TrimEnd('/', '\\');
            zipPath = this.packageDir + ".zip";
            this.version = version;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(packageDir, zipPath);
            using (MD5 md5 = MD5.Create())
            {
                updateHash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(zipPath))).Replace("-", "").ToLowerInvariant();
            }
            updateSize = new FileInfo(zipPath).Length;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: " + ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string zipName = Path.GetFileName(zipPath);
            byte[] body;
            if (context.Request.HttpMethod == "POST")
            {
                string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string productVersion = (string)JObject.Parse(request)["product_info"]["products"][0]["product_version"];
                JObject answer = new JObject(
                    new JProperty("data_exist", productVersion != version),
                    new JProperty("update_info", new JObject(
                        new JProperty("latest_version", version),
                        new JProperty("update_url", prefix + zipName),
                        new JProperty("update_hash", updateHash),
                        new JProperty("update_size", updateSize))));
                body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
            }
            else if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/" + zipName)
            {
                body = File.ReadAllBytes(zipPath);
            }
            else
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: OtaServer.exe PORT PACKAGE_DIR VERSION");
                Environment.Exit(2);
            }
            new UpdateServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("Update server stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
