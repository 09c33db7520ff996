/*
 * Builds a small JSON install report with a build number and a filtered list of mod ids, and posts
 * it in the background to a fixed HTTPS endpoint. Payload does all the filtering and
 * serialization. SendAsync calls Payload on the caller's thread and hands only the finished string
 * to a pool task. Test checks Payload's exact output and the endpoint's scheme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Анонімна статистика встановлення. Без інтернету просто ніколи не відбувається.
internal static class ModStats
{
    public const string Endpoint = "https://telemetry.installer-service.example/v1/install";

    // Навмисне без DeviceId/PublicUserId/UserId: лише збірка й id модів.
    // Позитивний allowlist id і стеля 300.
    public static string Payload(int build, IEnumerable<string> ids)
    {
        // An id is kept only if it is non-null and is 1 to 64 letters, digits, dots, underscores
        // or hyphens. Distinct keeps the first occurrence, and Take then caps the list at 300.
        string[] clean = ids
            .Where(id => id != null && Regex.IsMatch(id, "^[A-Za-z0-9._-]{1,64}$"))
            .Distinct().Take(300).ToArray();
        return new JavaScriptSerializer().Serialize(
            new Dictionary<string, object> { { "build", build }, { "mods", clean } });
    }

    // fire-and-forget: помилки ковтаються мовчки
    public static void SendAsync(int build, IEnumerable<string> ids)
    {
        // Building the body here forces the lazy id sequence before the task starts. A null
        // sequence therefore throws to the caller instead of being swallowed by the catch.
        string body = Payload(build, ids);
        Task.Run(delegate
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint);
                request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 8000;
                request.AllowAutoRedirect = false; // https→http колись зняло б мовчазний захист
                request.UserAgent = "Renrenor-Modpack/0.0.45";
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                // The response body is never read. An error status surfaces as a WebException,
                // which the catch discards like any other failure.
                using (request.GetResponse()) { }
            }
            catch { } // немає мережі/блок — мовчки ігноруємо
        });
    }

    // Самоперевірка контракту аналітики
    public static void Test()
    {
        // Traced: "../x" fails the character pattern, the duplicate is dropped by Distinct, and
        // null is skipped, which leaves one id.
        string payload = ModStats.Payload(151, new[] { "garmetix-sight", "../x", "garmetix-sight", null });
        if (payload != "{\"build\":151,\"mods\":[\"garmetix-sight\"]}")
            throw new Exception("Stats payload broken: " + payload);
        if (!ModStats.Endpoint.StartsWith("https://")) throw new Exception("Stats endpoint must be https");
    }
}
