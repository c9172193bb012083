// Stand-in for WellaFen.Tianshu (see ProxySettings.cs): the request machinery and the calls of
// namespace WebService. Protocol: POST <address of the call's category>/<call name>; the
// arguments go as a form, or in the query when a binary body is sent; the answer is JSON, and a
// failure is an HTTP error status with {"error_code": n, "message": "..."}.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using WellaFen.Tianshu.Data;

namespace WellaFen.Tianshu.WebService
{
    public abstract class ApiBase
    {
        private static readonly Dictionary<string, string> Urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsPre { get; private set; }
        public static bool IsSandbox { get; private set; }

        /// <summary>Address of the sync service.</summary>
        public static string SApi { get { return Url("sapi"); } }

        /// <summary>Points one API category (e.g. "sapi", "corpapi", "corptagapi", "CorpSyncApi") at an address.</summary>
        public static void SetUrl(string key, string url)
        {
            lock (Urls) Urls[key] = url;
        }

        /// <summary>Categories not set by SetUrl are then served at TianshuSandboxUrl.</summary>
        public static void SwitchApiToSandbox()
        {
            IsSandbox = true;
            IsPre = false;
        }

        /// <summary>Categories not set by SetUrl are then served at TianshuPreUrl.</summary>
        public static void SwitchApiToPre()
        {
            IsPre = true;
            IsSandbox = false;
        }

        private static string BaseUrl
        {
            get
            {
                var url = Settings.Get("TianshuBaseUrl", "http://127.0.0.1:18080/");
                if (IsSandbox) url = Settings.Get("TianshuSandboxUrl", url);
                else if (IsPre) url = Settings.Get("TianshuPreUrl", url);
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        /// <summary>The address set for the category, else the category's folder at the base address.</summary>
        protected static string Url(string key)
        {
            string url;
            lock (Urls)
                if (Urls.TryGetValue(key, out url) && !string.IsNullOrEmpty(url)) return url;
            return BaseUrl + key.ToLowerInvariant() + "/";
        }

        /// <summary>Where a request really goes: a host under ".example" is served at the base address.</summary>
        internal static Uri Resolve(string url)
        {
            var uri = new Uri(url);
            if (!uri.Host.EndsWith(".example", StringComparison.OrdinalIgnoreCase)) return uri;
            var b = new Uri(BaseUrl);
            return new UriBuilder(uri) { Scheme = b.Scheme, Host = b.Host, Port = b.Port }.Uri;
        }

        public abstract void Send();
    }

    public abstract class ApiPostBase : ApiBase
    {
        /// <summary>The body: null (none), a byte[] (sent as is), a NameValueCollection (a form) or an object (JSON).</summary>
        protected abstract object Data { get; }

        protected abstract string RequestUriString { get; }

        protected virtual void HandleOkResponse(HttpWebResponse response)
        {
        }

        /// <summary>Throws WebErrorException when the call fails.</summary>
        public override void Send()
        {
            try
            {
                var request = ProxySettings.CreateRequest(Resolve(RequestUriString));
                request.Method = "POST";
                request.Timeout = 100000;
                var data = Data;
                var form = data as NameValueCollection;
                byte[] body;
                if (data == null || data is byte[])
                {
                    body = (byte[])data ?? new byte[0];
                    request.ContentType = "application/octet-stream";
                }
                else if (form != null)
                {
                    body = Encoding.UTF8.GetBytes(ApiCall.Query(form));
                    request.ContentType = "application/x-www-form-urlencoded";
                }
                else
                {
                    body = Encoding.UTF8.GetBytes(Settings.Json().Serialize(data));
                    request.ContentType = "application/json; charset=utf-8";
                }
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse()) HandleOkResponse(response);
            }
            catch (Exception e)
            {
                throw e as WebErrorException ?? new WebErrorException(e);
            }
        }
    }

    /// <summary>Base of the service calls: arguments in pairs, answer read as a JSON object.</summary>
    public abstract class ApiCall : ApiPostBase
    {
        private readonly string _key;
        private readonly string _name;
        private readonly NameValueCollection _args = new NameValueCollection();
        private IDictionary<string, object> _answer;

        /// <summary>A binary body; the arguments then go in the query.</summary>
        protected byte[] Body { get; set; }

        protected ApiCall(string key, string name, params string[] args)
        {
            _key = key;
            _name = name;
            for (var i = 0; i + 1 < args.Length; i += 2) _args.Add(args[i], args[i + 1]);
        }

        /// <summary>A full address given by the caller instead of the category's.</summary>
        protected virtual string Target { get { return null; } }

        protected override object Data { get { return Body ?? (object)_args; } }

        protected override string RequestUriString
        {
            get
            {
                var url = Target ?? Url(_key).TrimEnd('/') + "/" + _name;
                return Body == null ? url : url + (url.Contains("?") ? "&" : "?") + Query(_args);
            }
        }

        protected override void HandleOkResponse(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                _answer = Settings.Json().DeserializeObject(reader.ReadToEnd()) as IDictionary<string, object>;
        }

        protected T Get<T>(string key)
        {
            object value;
            if (_answer == null || !_answer.TryGetValue(key, out value) || value == null) return default(T);
            // Typed reading by DataContractJsonSerializer, which also fills dictionaries of lists.
            using (var m = new MemoryStream(Encoding.UTF8.GetBytes(Settings.Json().Serialize(value))))
                return (T)new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(m);
        }

        internal static string Query(NameValueCollection args)
        {
            return string.Join("&", args.AllKeys.Select(k => Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(args[k] ?? "")));
        }
    }

    public class WebErrorException : Exception
    {
        /// <summary>The HTTP status of the answer; 0 when the service did not answer.</summary>
        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>The service's error code; null when the service did not answer.</summary>
        public ErrorCode? TsErrorCode { get; private set; }

        internal WebErrorException(Exception inner) : base(inner.Message, inner)
        {
            var we = inner as WebException;
            var response = we == null ? null : we.Response as HttpWebResponse;
            if (response == null) return;
            StatusCode = response.StatusCode;
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var answer = Settings.Json().DeserializeObject(reader.ReadToEnd()) as IDictionary<string, object>;
                    object code;
                    if (answer != null && answer.TryGetValue("error_code", out code))
                        TsErrorCode = (ErrorCode)Convert.ToInt32(code, CultureInfo.InvariantCulture);
                    if (answer != null && answer.TryGetValue("message", out code)) _text = (int)StatusCode + " " + code;
                }
            }
            catch (Exception) { /* an answer without a code */ }
        }

        private readonly string _text;

        public override string Message
        {
            get { return _text ?? base.Message; }
        }
    }

    public enum ErrorCode
    {
        AccountExpired = 6,
        ExceedPCScannerLimit = 7,
    }

    public enum LoginType { EMail = 0, PhoneNumber = 1 }

    public enum ParamType { PhoneNumber }

    /// <summary>Checks a value's form; throws ArgumentException when it is not valid.</summary>
    public static class ParamValidater
    {
        public static void Validate(ParamType type, string value)
        {
            Check(value, @"^\+?[0-9]{6,15}$", "phone number");
        }

        public static void ValidateEmail(string value)
        {
            Check(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", "email");
        }

        public static void ValidatePassword(string value)
        {
            Check(value, @"^\S{6,32}$", "password");
        }

        private static void Check(string value, string pattern, string what)
        {
            if (value == null || !Regex.IsMatch(value, pattern)) throw new ArgumentException("Not a valid " + what + ".");
        }
    }

    /// <summary>Signs a personal account in.</summary>
    public class ApiLogin : ApiCall
    {
        public ApiLogin(string userName, string uid, LoginType type, string password, string platform, string deviceId, string client)
            : base("uapi", "login", "user_name", userName, "uid", uid, "login_type", type.ToString(), "password", password,
                   "platform", platform, "device_id", deviceId, "client", client) { }

        public string Token { get { return Get<string>("Token"); } }
        public UserInfo UserInfo { get { return Get<UserInfo>("UserInfo"); } }
    }

    /// <summary>The launch report of a program.</summary>
    public class UpdateArgs
    {
        internal readonly string[] Args;

        public UpdateArgs(string machineId, DateTime appCreationTime, string product, string osName, CultureInfo culture, string version)
        {
            Args = new[] { "machine_id", machineId, "app_time", appCreationTime.ToString("o", CultureInfo.InvariantCulture), "product", product,
                           "os", osName, "culture", culture == null ? "" : culture.Name, "version", version };
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            for (var i = 0; i < Args.Length; i += 2) s.Append(i == 0 ? "" : "&").Append(Args[i]).Append('=').Append(Args[i + 1]);
            return s.ToString();
        }
    }

    public class ApiQueryUpdates : ApiCall
    {
        public ApiQueryUpdates(UpdateArgs args) : base("stat", "query_updates", args.Args) { }
    }
}
