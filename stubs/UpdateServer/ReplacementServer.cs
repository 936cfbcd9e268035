// Stand-in for the product's own update and feedback web services (UpdateApiEndpoint and
// FeedbackApiEndpoint in services.json), which can't be had here. It listens on this machine only,
// at the endpoints that services.json names: a GET on the update endpoint answers the release it was
// started with (its SHA-256 computed from the installer file), and a POST on the feedback endpoint
// keeps the feedback JSON it receives, one file per post.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace selreLor.Stubs.UpdateServer
{
    public sealed class ReplacementServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _updatePath;
        private readonly string _feedbackPath;
        private readonly string _releaseJson;
        private readonly string _feedbackFolder;
        private int _feedbackCount;

        public ReplacementServer(string servicesJsonPath, string installerPath, string version, string feedbackFolder)
        {
            var services = JObject.Parse(File.ReadAllText(servicesJsonPath));
            var updateUri = new Uri((string)services["UpdateApiEndpoint"]);
            var feedbackUri = new Uri((string)services["FeedbackApiEndpoint"]);

            if (!updateUri.IsLoopback || !feedbackUri.IsLoopback)
                throw new InvalidOperationException("services.json must point at this machine.");

            _updatePath = updateUri.AbsolutePath.TrimEnd('/');
            _feedbackPath = feedbackUri.AbsolutePath.TrimEnd('/');
            _feedbackFolder = feedbackFolder;
            Directory.CreateDirectory(feedbackFolder);

            string sha256;
            using (var hash = SHA256.Create())
            using (var file = File.OpenRead(installerPath))
            {
                sha256 = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
            }

            _releaseJson = JsonConvert.SerializeObject(new
            {
                Version = version,
                ReleaseNotes = "selreLor " + version,
                DownloadUrl = new Uri(Path.GetFullPath(installerPath)).AbsoluteUri,
                Sha256 = sha256,
                Mandatory = false
            });

            _listener.Prefixes.Add(updateUri.GetLeftPart(UriPartial.Authority) + "/");
            if (feedbackUri.Authority != updateUri.Authority)
                _listener.Prefixes.Add(feedbackUri.GetLeftPart(UriPartial.Authority) + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Dispose closes the listener, which ends the wait with an exception.
                    return;
                }

                using (var response = context.Response)
                {
                    var (status, body) = Answer(context.Request);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    response.StatusCode = status;
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');

            if (path == _updatePath && request.HttpMethod == "GET")
                return (200, _releaseJson);

            if (path != _feedbackPath || request.HttpMethod != "POST")
                return (404, "{\"error\":\"not found\"}");

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            bool valid;
            try
            {
                var feedback = JObject.Parse(body);
                valid = !string.IsNullOrWhiteSpace((string)feedback["Type"]) && !string.IsNullOrWhiteSpace((string)feedback["Message"]);
            }
            catch (Exception)
            {
                valid = false;
            }

            if (!valid)
                return (400, "{\"error\":\"a feedback JSON with Type and Message is required\"}");

            var number = Interlocked.Increment(ref _feedbackCount);
            File.WriteAllText(Path.Combine(_feedbackFolder, $"feedback-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{number}.json"), body);
            return (200, "{\"status\":\"received\"}");
        }

        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe <services.json> <installerPath> <version> <feedbackFolder>");
                return 1;
            }

            var server = new ReplacementServer(args[0], args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Listening; stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
