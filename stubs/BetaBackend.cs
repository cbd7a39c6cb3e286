// Stand-in for the LoneCue beta backend, which can't be had here. It serves the /v1 API that
// src/Backend.cs and src/Setup.cs call, on 127.0.0.1, from the invite codes and the package zip
// given at start. It holds no private key: the signature it serves is read from a file, or empty.
//
//   mono BetaBackend.exe PORT VERSION PACKAGE.zip SIGNATURE-FILE|- CODE...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace LoneCue.Stubs {
    static class BetaBackend {
        const int FailedTriesPerHour = 5;

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        // Invite code -> the machine it is bound to (null until redeemed).
        static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        static readonly HashSet<string> Tokens = new HashSet<string>();
        static readonly Dictionary<string, List<DateTime>> Failures = new Dictionary<string, List<DateTime>>();
        static string version, package, sha256, signature;
        static long size;

        static void Main(string[] args) {
            version = args[1];
            package = args[2];
            size = new FileInfo(package).Length;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(package))
                sha256 = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            signature = args[3] == "-" ? "" : File.ReadAllText(args[3]).Trim();
            foreach (var code in args.Skip(4))
                Codes[code] = null;

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0]);
            while (true) {
                var context = listener.GetContext();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                try { Handle(context.Request, context.Response); }
                catch (Exception failure) { Console.WriteLine(failure); context.Response.StatusCode = 500; }
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response) {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            if (route == "POST /v1/redeem") {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var data = Json.Deserialize<Dictionary<string, string>>(body);
                Redeem(data["code"], data["machineId"], response);
                return;
            }
            bool issued = Tokens.Contains(request.Headers["x-goog-api-key"] ?? "");
            if (route == "GET /v1/me") {
                response.StatusCode = issued ? 200 : 401;
            } else if (route != "GET /v1/update" && route != "GET /v1/update/download") {
                response.StatusCode = 404;
            } else if (!issued) {
                response.StatusCode = 401;
            } else if (route == "GET /v1/update") {
                Send(response, 200, new Dictionary<string, object> {
                    { "version", version }, { "sha256", sha256 }, { "size", size }, { "signature", signature } });
            } else {
                response.ContentType = "application/zip";
                response.ContentLength64 = size;
                using (var file = File.OpenRead(package))
                    file.CopyTo(response.OutputStream);
            }
        }

        // A code binds to the first machine that redeems it; that machine may redeem it again.
        static void Redeem(string code, string machine, HttpListenerResponse response) {
            List<DateTime> failed;
            if (!Failures.TryGetValue(machine, out failed))
                Failures[machine] = failed = new List<DateTime>();
            failed.RemoveAll(time => time < DateTime.UtcNow.AddHours(-1));
            if (failed.Count >= FailedTriesPerHour) { Send(response, 429, new { error = "too many tries" }); return; }

            string bound;
            int status = 200;
            if (!Codes.TryGetValue(code, out bound) || (bound != null && bound != machine))
                status = 400;
            else if (Codes.Any(pair => pair.Value == machine && pair.Key != code))
                status = 409;
            if (status != 200) {
                failed.Add(DateTime.UtcNow);
                Send(response, status, new { error = status == 409 ? "machine holds another code" : "invalid code" });
                return;
            }
            Codes[code] = machine;
            var random = new byte[24];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(random);
            string token = "lcb_" + string.Concat(random.Select(b => b.ToString("x2")));
            Tokens.Add(token);
            Send(response, 200, new { token });
        }

        static void Send(HttpListenerResponse response, int status, object value) {
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
