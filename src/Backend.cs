/*
 * Talks to the beta backend for a setup app: it redeems an invite code for a token tied to a
 * hashed machine fingerprint, checks a token's status, turns HTTP refusal codes into user
 * messages, and verifies RSA signatures on update manifests. Redeem and Check block on async calls
 * through Task.Run so that synchronous callers can use them. Both share one static HttpClient with
 * a 20-second timeout and no redirects. Redeem reports every expected failure as ArgumentException
 * carrying a user-facing message. Verify returns false rather than throwing.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace LoneCue {
    /// <summary>LoneCue Beta Worker backend client for the setup app.</summary>
    internal static class Backend {
        /// <summary>
        /// Base address can be overridden with the LONECUE_API environment variable. Redeem and
        /// Check append their paths to it.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("LONECUE_API") ?? "https://lonecue-api.example";
        internal const string GeminiModels = "https://lonecue-api.example/v1beta/models/";
        internal const string FishTts = "https://lonecue-api.example/v1/tts";
        internal const string TokenName = "BetaToken";

        /// <summary>
        /// Marked volatile so a write on one thread is visible to reads on other threads.
        /// </summary>
        internal static volatile bool Active;

        internal static HttpClient NewClient(TimeSpan timeout) {
            // With redirects off, a 3xx response is returned as-is. Redeem then gives its generic
            // message, and Check returns the 3xx code.
            var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            client.Timeout = timeout;
            return client;
        }

        /// <summary>
        /// Recognises a token only by the case-sensitive "lcb_" prefix. Null gives false.
        /// </summary>
        internal static bool IsToken(string key) {
            return key != null && key.StartsWith("lcb_", StringComparison.Ordinal);
        }

        internal static bool IsInvite(string text) {
            return text != null && Invite.IsMatch(text);
        }

        /// <summary>
        /// Matches "LC-" followed by three hyphen-separated groups of four letters or digits,
        /// case-insensitive, with surrounding whitespace allowed. For example, " lc-ab12-CD34-ef56
        /// " matches.
        /// </summary>
        static readonly Regex Invite = new Regex(@"^\s*LC-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}-[A-Za-z0-9]{4}\s*$", RegexOptions.IgnoreCase);
        static readonly HttpClient Client = NewClient(TimeSpan.FromSeconds(20));

        internal static string Redeem(string code) {
            try {
                // Trimming and upper-casing send every accepted spelling of a code to the server
                // in one form.
                return Task.Run(() => RedeemAsync(code.Trim().ToUpperInvariant())).GetAwaiter().GetResult();
            } catch (HttpRequestException) {
                throw new ArgumentException("Не удалось связаться с сервером LoneCue. Проверь интернет.");
            } catch (TaskCanceledException) {
                throw new ArgumentException("Сервер LoneCue не ответил. Попробуй ещё раз.");
            }
        }

        static async Task<string> RedeemAsync(string code) {
            var serializer = new JavaScriptSerializer();
            var body = serializer.Serialize(new System.Collections.Generic.Dictionary<string, string> {
                { "code", code },
                { "machineName", Environment.MachineName },
                { "machineId", MachineId() }
            });
            using (var response = await Client.PostAsync(Url + "/v1/redeem",
                new StringContent(body, Encoding.UTF8, "application/json"))) {
                var text = await response.Content.ReadAsStringAsync();
                System.Collections.Generic.Dictionary<string, object> data = null;
                // Parsing is lenient. A body that is not JSON, or not a JSON object, leaves data
                // null, and the status code alone then picks the message.
                try { data = serializer.DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>; }
                catch (ArgumentException) {
                } catch (InvalidOperationException) {
                }
                object issued;
                // Success needs a 2xx status and a string "token" field with the expected prefix.
                // Anything else falls through to the status checks.
                if (response.IsSuccessStatusCode && data != null && data.TryGetValue("token", out issued) && IsToken(issued as string)) {
                    return (string)issued;
                }
                if (response.StatusCode == (HttpStatusCode)429)
                    throw new ArgumentException("Слишком много попыток. Попробуй через час.");
                if (response.StatusCode == HttpStatusCode.Conflict)
                    throw new ArgumentException("На этом компьютере уже активирован другой код. Введи свой первый код.");
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    throw new ArgumentException("Доступ к бете для этого компьютера закрыт.");
                // Covers every other status, including a 2xx response that lacks a valid token.
                throw new ArgumentException("Код приглашения не подошёл или уже использован.");
            }
        }

        /// <summary>
        /// Hashes the MachineGuid value and the baseboard manufacturer and product with SHA-256,
        /// giving 64 lowercase hex characters. A missing MachineGuid falls back to the machine
        /// name. A missing BIOS key hashes "guid|" with an empty board. The guid is lower-cased but
        /// the board is only trimmed, so a case change in the board strings changes the id.
        /// </summary>
        internal static string MachineId() {
            string guid = "";
            string board = "";
            // Reading the 64-bit registry view gives the same values whether the process is 32-bit
            // or 64-bit.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (var crypto = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    if (crypto != null)
                        guid = Convert.ToString(crypto.GetValue("MachineGuid", ""));
                }
                using (var bios = localMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")) {
                    if (bios != null)
                        board = Convert.ToString(bios.GetValue("BaseBoardManufacturer", "")) + "|" +
                                Convert.ToString(bios.GetValue("BaseBoardProduct", ""));
                }
            }
            if (guid.Length == 0)
                guid = Environment.MachineName;
            using (var sha = SHA256.Create()) {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(guid.Trim().ToLowerInvariant() + "|" + board.Trim()));
                var builder = new StringBuilder(64);
                foreach (var b in digest)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns the HTTP status code of the token probe, or 0 for any failure, including the
        /// 5-second timeout. The token travels in the x-goog-api-key header.
        /// </summary>
        internal static int Check(string token) {
            try {
                return Task.Run(async () => {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, Url + "/v1/me")) {
                        request.Headers.Add("x-goog-api-key", token);
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                        using (var response = await Client.SendAsync(request, cts.Token))
                            return (int)response.StatusCode;
                    }
                }).GetAwaiter().GetResult();
            } catch (Exception) { return 0; }
        }

        /// <summary>
        /// Maps 401, 429 and 503 to user messages and returns null for any other status. For 429,
        /// one specific service name gets a per-minute voice limit message, and all other names get
        /// the daily beta limit message.
        /// </summary>
        internal static string Refusal(int status, string service) {
            switch (status) {
                case 401: return "Доступ к бете LoneCue закрыт или код устарел. Перезапусти LoneCue и введи код приглашения.";
                case 429:
                    return service == "Fish Audio"
                        ? "Голосу нужна передышка: не больше 5 озвучек в минуту. Ответ будет текстом."
                        : "На сегодня лимит беты исчерпан. Завтра снова, или подожди минутку, если писал очень часто.";
                case 503: return service + " сейчас перегружен на сервере беты. Попробуй чуть позже.";
            }
            return null;
        }
    }

    /// <summary>Signed update manifest verification.</summary>
    internal static class UpdateSignature {
        const string PublicKey =
@"<RSAKeyValue><Modulus>zTHXLwzkaACPzKEcHu9NurddWiw0RSJrsPDaiONOTpRC82gB650YOaSLRkBu5hRYZlAjULxjnb7IYSmX47PlDr/c1yU/LI3LkvsUxvedmD18eoChtyQmDYgF4OyUSe4tc3ENvIRZWYgGkv4o64BqosvtMRdPPylFQ6zHCY9ZqqAcJ0F7oKgAUobKM3d5ngf3pz212GB59OkehXLpeZcMs4bFIL7GbHlNSUf85PxclpM+9L5zrn2kJMA1LMZDniZsD0UlKO6hZvJFqSQa33TD7g672Y3+Fzj45lh6ibEOlADFB4meJm+Y9IPITUEXWOE81VmpleqerufxtyVjmf9SZULxxrH4unswzO0SRyBWp0GfInPa3Jlgkw7YtzUxuD6aYAuFQ2wTzTrbmnaPFKk9rTUbFfRPY3x16hp7F8ShVCfz3OqkhlStiA0LDMvtjqWyTsEfOv8xZM1XhjZe5v0XWWJ122OqOqZrudYTO5WZqB6hOSdcBzGjOTdWefIuwJgZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The signed payload is "LoneCue-update|version|sha256|size", with the hash lower-cased,
        /// so hash case does not matter but version must match exactly. Empty arguments, invalid
        /// Base64 and cryptographic errors all return false.
        /// </summary>
        internal static bool Verify(string version, string sha256, long size, string signature) {
            if (string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(version))
                return false;
            try {
                using (var rsa = new RSACryptoServiceProvider()) {
                    rsa.FromXmlString(PublicKey);
                    var payload = Encoding.UTF8.GetBytes("LoneCue-update|" + version + "|" + sha256.ToLowerInvariant() + "|" + size);
                    // RSACryptoServiceProvider checks a PKCS#1 v1.5 signature over the SHA-256 of
                    // the payload against the embedded public key.
                    return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature));
                }
            } catch (FormatException) {
            } catch (CryptographicException) {
            }
            return false;
        }
    }
}
