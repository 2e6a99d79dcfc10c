using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Ponte
{
    public sealed class PcResponse
    {
        /// <summary>
        /// The body (empty for 204) and the response headers, names compared without case.
        /// </summary>
        public byte[] Bytes = new byte[0];
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Header(string name) { string value; return Headers.TryGetValue(name, out value) ? value : null; }
        public string View { get { return Header("X-Ponte-View"); } }
        /// <summary>
        /// A body that is not a JSON object throws InvalidDataException with a Portuguese message.
        /// </summary>
        public Dictionary<string, object> Json()
        {
            Dictionary<string, object> value = null;
            try { value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Bytes)); } catch { }
            if (value == null) throw new InvalidDataException("Resposta inválida do PC remoto.");
            return value;
        }
    }

    /// <summary>
    /// A request the host did not accept: Status is the HTTP status, or 0 when no answer came.
    /// 401 is thrown as UnauthorizedAccessException instead.
    /// </summary>
    public sealed class PcApiException : InvalidOperationException
    {
        public readonly int Status;
        public PcApiException(int status, string message) : base(message) { Status = status; }
    }

    public sealed class PcApi : IPcTransport
    {
        readonly string address, token;
        public PcApi(string address, string token) { this.address = address; this.token = token; }

        /// <summary>
        /// POSTs the body as JSON with the bearer token. A status other than 2xx throws with the
        /// host's Portuguese "error" text; a connection failure throws PcApiException with status 0.
        /// </summary>
        public PcResponse Request(string path, Dictionary<string, object> body)
        {
            var result = new PcResponse();
            int status;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(address + path);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = request.ReadWriteTimeout = 15000;
                // The host sends no "100 Continue", and Nagle would hold the small body back behind
                // the headers; frames, input and audio run side by side.
                request.ServicePoint.Expect100Continue = request.ServicePoint.UseNagleAlgorithm = false;
                request.ServicePoint.ConnectionLimit = 8;
                if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException error) when (error.Response is HttpWebResponse) { response = (HttpWebResponse)error.Response; }
                using (response)
                using (var memory = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(memory);
                    result.Bytes = memory.ToArray();
                    foreach (string name in response.Headers) result.Headers[name] = response.Headers[name];
                    status = (int)response.StatusCode;
                }
            }
            catch (Exception error) when (error is WebException || error is IOException)
            {
                throw new PcApiException(0, "Não foi possível conectar ao PC remoto. Confira o endereço, o Tailscale e se o acesso está ativo.");
            }
            if (status >= 200 && status < 300) return result;
            string text = null;
            try { text = Host.Text(result.Json(), "error"); } catch (InvalidDataException) { }
            text = text ?? "O PC remoto recusou o pedido.";
            if (status == 401) throw new UnauthorizedAccessException(text);
            throw new PcApiException(status, text);
        }

        /// <summary>
        /// scheme://host[:port] of an absolute http or https address; path, query and user info
        /// are dropped, and a default port is left out.
        /// </summary>
        public static string Address(string value)
        {
            Uri uri;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.Host.Length == 0)
                throw new ArgumentException("Informe um endereço válido começando com http:// ou https://.");
            return uri.Scheme + "://" + uri.Authority;
        }

        /// <summary>
        /// Pairs this PC (sent as Environment.MachineName) with a code or invite. The saved name is
        /// the typed one, else the host's, else the address's host, kept within QrData's rule.
        /// </summary>
        public static PcPairing Pair(string address, string code, string name)
        {
            address = Address(address);
            var body = new Dictionary<string, object> { { "code", (code ?? "").Trim().ToUpperInvariant() }, { "name", Environment.MachineName } };
            var answer = new PcApi(address, null).Request("/pair", body).Json();
            string token = Host.Text(answer, "token");
            if (string.IsNullOrEmpty(token)) throw new InvalidDataException("Resposta inválida do PC remoto.");
            name = new[] { name, Host.Text(answer, "name"), new Uri(address).Host }.Select(PcPairingStore.Name).First(n => n.Length > 0);
            return new PcPairing { Name = name, Address = address, Token = token };
        }

        public static Dictionary<string, object> Message(string type) { return new Dictionary<string, object> { { "type", type } }; }
    }
}
