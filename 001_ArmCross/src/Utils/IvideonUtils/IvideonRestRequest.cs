/*
 * Assembles a URL from BaseUrl, escaped path nodes and escaped query fields, in the order they
 * were added. It sends the request synchronously through a new HttpClient and returns the response
 * with its body read into a string. A failed send is logged and turned into a 503 response with an
 * empty body, so callers check the status rather than catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace ArmCross.Utils.IvideonUtils
{
    /// <summary>
    /// REST-запрос к Ivideon API: BaseUrl + узлы пути + поля GET
    /// </summary>
    public class IvideonRestRequest
    {
        private readonly List<string> nodes = new List<string>();
        private readonly List<string> fields = new List<string>();

        public string BaseUrl { get; set; }

        public bool FollowRedirects { get; set; } = true;

        public void AddTailUrlNode(string node)
        {
            nodes.Add(Uri.EscapeDataString(node));
        }

        public void AddGetField(string name, object value)
        {
            fields.Add($"{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value?.ToString() ?? "")}");
        }

        public HttpResponseMessage SendRequest(out string response, HttpMethod method = null)
        {
            // Trailing slashes are trimmed so exactly one separator follows BaseUrl. For example,
            // BaseUrl "b/" with nodes "cameras" and "1" and field limit=5 gives
            // "b/cameras/1?limit=5".
            string url = BaseUrl.TrimEnd('/') + "/" + string.Join("/", nodes) + (fields.Count > 0 ? "?" + string.Join("&", fields) : "");
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = FollowRedirects });
            HttpResponseMessage result;
            try
            {
                // A null method sends a GET.
                result = client.Send(new HttpRequestMessage(method ?? HttpMethod.Get, url));
            }
            catch (Exception ex)
            {
                // сервис недоступен: пустой ответ, вызывающий код показывает свой статус
                App.LogService.Print(ex);
                response = "";
                return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
            }
            // Only exceptions from Send are caught. The body is read for every status code, error
            // statuses included.
            using var reader = new StreamReader(result.Content.ReadAsStream());
            response = reader.ReadToEnd();
            return result;
        }
    }
}
