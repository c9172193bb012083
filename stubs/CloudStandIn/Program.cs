// Stand-in for the maker's cloud service, written from the app's calls: the Tianshu service that
// stubs/WellaFen.Tianshu calls, the C4U update feed of stubs/WellaFen.C4U, the scanner serial
// list (a licence server: it lists no serial, so it refuses every scanner), billing (unpaid until
// a test's own call sets an account paid) and the message hub the app's socket connects to.
// Start (after `dotnet build stubs/CloudStandIn/CloudStandIn.csproj`, from the repository root):
//   MONO_IOMAP=all mono bin/CloudStandIn/CloudStandIn.exe [--http-port 18080] [--hub-port 18081] [--data DIR]
// Ports: HTTP on 127.0.0.1:18080; message hub (TCP) on 127.0.0.1:18081 (the app finds it by the name msg.scanner.example on port 443).
// State: DIR (default <temp>/CloudStandIn): state.json (accounts, tokens, releases, events),
//   images/<uid>/<vcfid>_front.jpg|_back.jpg, files/<uid>/<folder>/<file>, feedback/, logs/, setups/.
// HTTP on 127.0.0.1 (arguments in the query and/or a form body; a POST needs a Content-Length,
//   e.g. curl -d ''; answers JSON; errors are an HTTP error status with {"error_code","message"}):
//   Tianshu: POST <any prefix>/<call>, the call being the last path segment (see Tianshu()).
//   C4U:     GET /c4u/check?product=&sandbox=0|1, GET /c4u/setup?product=&sandbox=0|1
//   Serials: GET .../Pfu_Scanner_SerialNumber.xml -> <root/> (no serial)
//   Admin:   POST /admin/account?email=&mobile=&password=&name=&corp=0|1&expired=0|1&tags=a,b -> {"Uid"}
//            POST /billing/paid?user=<uid|email|mobile>&cards=N (default 100), POST /billing/unpaid?user=
//            POST /phone/occupy?scannerId=<id>&user=  -> {"Token","Uid"}; POST /phone/release?scannerId=&user=
//            POST /admin/publish?product=&version=&mandatory=0|1&sandbox=0|1&note=<default>&note.<lang>=  body: the setup
//            GET /admin/state -> the whole state, with every event (launch, statistic, upload, feedback, log, hub, ...)
// Message hub frames (as the app's SocketProtocol has them): 4-byte big-endian total length,
//   4-byte version (2: encrypted), 8 zero bytes, then AES-128-CBC/PKCS7 JSON. Frames from the PC are
//   decrypted with the key the app encrypts with, frames to the PC encrypted with the key it decrypts
//   with (both as the app's source has them); the IV is the app's GlobalCache.TianShuAESInitRgbIV as its source has it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace CloudStandIn
{
    public class Account
    {
        public string Uid, Email, Mobile, Password, Name;
        public bool Corp, Expired, Paid;
        public int Cards;
        public List<Tag> Tags = new List<Tag>();
        public List<string> Folders = new List<string>();
    }

    public class Tag { public string TagId, TagName; }

    public class Note { public string Lang, Text; public bool IsDefault; }

    public class Release
    {
        public string Product, Version, Sandbox;
        public bool IsMandatory;
        public long Size;
        public List<Note> Notes = new List<Note>();
    }

    public class State
    {
        public int NextId = 1001;
        public List<Account> Accounts = new List<Account>();
        public Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public List<Release> Releases = new List<Release>();
        public List<Dictionary<string, string>> Events = new List<Dictionary<string, string>>();
    }

    /// <summary>Error codes of the service's answers; the app reads AccountExpired and ExceedPCScannerLimit (WellaFen.Tianshu.WebService.ErrorCode).</summary>
    enum Code { Unknown = 1, InvalidParameter = 2, UserNotFound = 3, WrongPassword = 4, InvalidToken = 5, AccountExpired = 6, ExceedPCScannerLimit = 7, NotFound = 8 }

    class ApiError : Exception
    {
        public readonly int Status;
        public readonly Code Code;
        public ApiError(int status, Code code, string message) : base(message) { Status = status; Code = code; }
    }

    static class Program
    {
        static int _httpPort = 18080, _hubPort = 18081;
        static string _data;
        static byte[] _hubIv = Encoding.UTF8.GetBytes("YOUR-AES-IV-16B!");
        static string _pcKey = "YOUR-AES-KEY-16B", _phoneKey = "APP_KEY_16_BYTES";
        static State _s = new State();
        static readonly object Lock = new object();
        static readonly Dictionary<string, NetworkStream> Pcs = new Dictionary<string, NetworkStream>();

        static string Base { get { return "http://127.0.0.1:" + _httpPort + "/"; } }

        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        static void Main(string[] args)
        {
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--http-port": _httpPort = int.Parse(args[i + 1]); break;
                    case "--hub-port": _hubPort = int.Parse(args[i + 1]); break;
                    case "--data": _data = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); Environment.Exit(2); break;
                }
            }
            _data = Path.GetFullPath(_data ?? Path.Combine(Path.GetTempPath(), "CloudStandIn"));
            Directory.CreateDirectory(_data);
            var statePath = Path.Combine(_data, "state.json");
            if (File.Exists(statePath)) _s = Json().Deserialize<State>(File.ReadAllText(statePath));

            var hub = new TcpListener(IPAddress.Loopback, _hubPort);
            hub.Start();
            new Thread(() => { while (true) { var c = hub.AcceptTcpClient(); new Thread(() => HubClient(c)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
            var http = new HttpListener();
            http.Prefixes.Add(Base);
            http.Start();
            Console.WriteLine("CloudStandIn: HTTP {0} message hub 127.0.0.1:{1} data {2}", Base, _hubPort, _data);
            while (true)
            {
                var context = http.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Save()
        {
            File.WriteAllText(Path.Combine(_data, "state.json"), Json().Serialize(_s));
        }

        static void Event(string kind, params string[] pairs)
        {
            var e = new Dictionary<string, string> { { "kind", kind }, { "time", DateTime.UtcNow.ToString("o") } };
            for (var i = 0; i + 1 < pairs.Length; i += 2) e[pairs[i]] = pairs[i + 1];
            _s.Events.Add(e);
        }

        static string[] Pairs(NameValueCollection a)
        {
            return a.AllKeys.Where(k => k != null).SelectMany(k => new[] { k, a[k] }).ToArray();
        }

        static void Serve(HttpListenerContext context)
        {
            object answer;
            var status = 200;
            try
            {
                byte[] body;
                using (var m = new MemoryStream()) { context.Request.InputStream.CopyTo(m); body = m.ToArray(); }
                var a = HttpUtility.ParseQueryString(context.Request.Url.Query);
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                // A form body holds arguments, except for the admin calls, whose body is data (a setup).
                if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded") && path[0] != "admin")
                {
                    a.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
                    body = new byte[0];
                }
                lock (Lock)
                {
                    answer = Route(path, a, body);
                    // JSON is written here, under the lock, as the state may be part of the answer.
                    if (!(answer is byte[] || answer is string)) answer = new StringBuilder(Json().Serialize(answer));
                    Save();
                }
            }
            catch (ApiError e) { status = e.Status; answer = new D { { "error_code", (int)e.Code }, { "message", e.Message } }; }
            catch (Exception e) { status = 500; answer = new D { { "error_code", (int)Code.Unknown }, { "message", e.Message } }; }
            try
            {
                var r = context.Response;
                r.StatusCode = status;
                var bytes = answer as byte[];
                if (bytes != null) r.ContentType = "application/octet-stream";
                else if (answer is string) { r.ContentType = "text/xml; charset=utf-8"; bytes = Encoding.UTF8.GetBytes((string)answer); }
                else { r.ContentType = "application/json; charset=utf-8"; bytes = Encoding.UTF8.GetBytes(answer is StringBuilder ? answer.ToString() : Json().Serialize(answer)); }
                r.ContentLength64 = bytes.Length;
                r.OutputStream.Write(bytes, 0, bytes.Length);
                r.Close();
            }
            catch (Exception e) { Console.Error.WriteLine("answer failed: " + e.Message); }
        }

        static object Route(string[] path, NameValueCollection a, byte[] body)
        {
            var name = path[path.Length - 1];
            switch (path[0])
            {
                case "admin": return Admin(name, a, body);
                case "phone": return Phone(name, a);
                case "c4u": return Feed(name, a);
                case "billing":
                    {
                        if (name != "paid" && name != "unpaid") break;
                        var account = Find(a["user"]);
                        account.Paid = name == "paid";
                        account.Cards = account.Paid ? int.Parse(a["cards"] ?? "100") : 0;
                        Event("billing", "uid", account.Uid, "paid", account.Paid.ToString(), "cards", account.Cards.ToString());
                        return new D { { "Paid", account.Paid }, { "Cards", account.Cards } };
                    }
            }
            if (name == "Pfu_Scanner_SerialNumber.xml")
            {
                Event("serials");
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><root></root>";
            }
            return Tianshu(name, a, body);
        }

        static Account Find(string user)
        {
            var account = _s.Accounts.FirstOrDefault(x => x.Uid == user || (user != null && (string.Equals(x.Email, user, StringComparison.OrdinalIgnoreCase) || x.Mobile == user)));
            if (account == null) throw new ApiError(404, Code.UserNotFound, "No account " + user);
            return account;
        }

        static Account ByToken(NameValueCollection a)
        {
            string uid;
            if (a["token"] == null || !_s.Tokens.TryGetValue(a["token"], out uid)) throw new ApiError(406, Code.InvalidToken, "The token is not valid");
            return Find(uid);
        }

        static string Issue(Account account)
        {
            var token = Guid.NewGuid().ToString("N");
            _s.Tokens[token] = account.Uid;
            return token;
        }

        static D ApiList()
        {
            return new D { { "CorpApi", new[] { Base + "corp/" } }, { "TagApi", new[] { Base + "corptag/" } }, { "SyncApi", new[] { Base + "corpsync/" } } };
        }

        static string UserFile(Account account, string folder, string file)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(file) || (folder + file).IndexOfAny(new[] { '/', '\\' }) >= 0 || folder.StartsWith("..") || file.StartsWith(".."))
                throw new ApiError(400, Code.InvalidParameter, "Bad folder or file name");
            return Path.Combine(_data, "files", account.Uid, folder, file);
        }

        static string Uid(Func<Account, bool> match)
        {
            var account = _s.Accounts.FirstOrDefault(match);
            return account == null ? "" : account.Uid;
        }

        /// <summary>The calls of WellaFen.Tianshu; tokens are checked and a bad one answers 406.</summary>
        static object Tianshu(string name, NameValueCollection a, byte[] body)
        {
            Account account;
            switch (name)
            {
                case "query_uid_by_email":
                    return new D { { "UserId", Uid(x => string.Equals(x.Email, (a["email"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) } };
                case "query_uid_by_mobile":
                    return new D { { "UserId", Uid(x => x.Mobile != null && x.Mobile == (a["mobile"] ?? "").Trim()) } };
                case "login":
                case "corp_login":
                    {
                        account = _s.Accounts.FirstOrDefault(x => x.Uid == a["uid"]);
                        var user = (a["user_name"] ?? "").Trim();
                        if (account == null || !(string.Equals(user, account.Email, StringComparison.OrdinalIgnoreCase) || user == account.Mobile))
                            throw new ApiError(404, Code.UserNotFound, "No such account");
                        if (account.Password != a["password"]) throw new ApiError(401, Code.WrongPassword, "Wrong password");
                        if (name == "login")
                            return new D { { "Token", Issue(account) }, { "UserInfo", new D { { "Api", new D { { "Categories", new D { { "sapi", new[] { Base + "sync/" } } } } } } } } };
                        if (!account.Corp) throw new ApiError(403, Code.UserNotFound, "Not a business account");
                        if (account.Expired) throw new ApiError(403, Code.AccountExpired, "The business account has expired");
                        return new D { { "UserInfo", new D { { "Token", Issue(account) }, { "ApiList", ApiList() } } } };
                    }
                case "add_token":
                    return new D { { "NewToken", Issue(ByToken(a)) } };
                case "token_check":
                    account = ByToken(a);
                    return new D { { "InvokeResult", new D { { "UserName", account.Name ?? account.Email ?? account.Mobile }, { "ApiList", ApiList() } } } };
                case "query_privilege_table":
                    account = ByToken(a);
                    return new D { { "InvokeResult", new D { { "ShowManageScanner", account.Corp && account.Paid ? "y" : "n" } } } };
                case "query_purchase_product":
                    account = ByToken(a);
                    return new D { { "InvokeResult", account.Paid ? new D { { "PackageLevel", "1" }, { "CrFastLeft", account.Cards.ToString() } } : null } };
                case "list_tags":
                    return new D { { "Tags", ByToken(a).Tags } };
                case "list_folders":
                    return new D { { "FolderList", new D { { "Folders", ByToken(a).Folders.Select(f => new D { { "Name", f } }).ToList() } } } };
                case "create_folder":
                    account = ByToken(a);
                    if (string.IsNullOrEmpty(a["folder_name"])) throw new ApiError(400, Code.InvalidParameter, "No folder name");
                    if (!account.Folders.Contains(a["folder_name"])) account.Folders.Add(a["folder_name"]);
                    return new D();
                case "download_chunked_file":
                    {
                        var path = UserFile(ByToken(a), a["folder"], a["file"]);
                        if (!File.Exists(path)) throw new ApiError(404, Code.NotFound, "No such file");
                        return File.ReadAllBytes(path);
                    }
                case "batchupload_scanner_file":
                case "upload_proscons_file":
                    {
                        account = ByToken(a);
                        int front;
                        if (!int.TryParse(a["front_length"], out front) || front <= 0 || front > body.Length)
                            throw new ApiError(400, Code.InvalidParameter, "Bad front_length");
                        var id = Guid.NewGuid().ToString("N");
                        var dir = Path.Combine(_data, "images", account.Uid);
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(Path.Combine(dir, id + "_front.jpg"), body.Take(front).ToArray());
                        if (body.Length > front) File.WriteAllBytes(Path.Combine(dir, id + "_back.jpg"), body.Skip(front).ToArray());
                        if (name == "batchupload_scanner_file" && account.Cards > 0) account.Cards--;
                        Event("upload", new[] { "call", name, "uid", account.Uid, "vcf_id", id, "dir", dir }.Concat(Pairs(a)).ToArray());
                        return new D { { "VcfId", id } };
                    }
                case "upload_feedback":
                case "upload_feedback_test":
                case "upload_log":
                    {
                        var id = a["id"] ?? Guid.NewGuid().ToString("N");
                        var dir = Path.Combine(_data, name == "upload_log" ? "logs" : "feedback");
                        Directory.CreateDirectory(dir);
                        var file = "";
                        if (body.Length > 0)
                        {
                            file = Path.Combine(dir, id + (name == "upload_log" ? ".zlib" : ".zip"));
                            File.WriteAllBytes(file, body);
                        }
                        if (name == "upload_log" && body.Length > 2)
                        {
                            // zlib: a 2-byte header, deflate data, a 4-byte checksum.
                            using (var inflate = new DeflateStream(new MemoryStream(body, 2, body.Length - 2), CompressionMode.Decompress))
                            using (var output = File.Create(Path.Combine(dir, id + ".log")))
                                inflate.CopyTo(output);
                        }
                        Event(name == "upload_log" ? "log" : "feedback", new[] { "call", name, "file", file }.Concat(Pairs(a)).ToArray());
                        return new D();
                    }
                case "query_updates":
                    Event("launch", Pairs(a));
                    return new D();
                case "scanner_statistic":
                    Event("statistic", Pairs(a));
                    return new D();
            }
            throw new ApiError(404, Code.NotFound, "No call " + name);
        }

        static object Admin(string name, NameValueCollection a, byte[] body)
        {
            switch (name)
            {
                case "state":
                    return _s;
                case "account":
                    {
                        if (string.IsNullOrEmpty(a["email"]) && string.IsNullOrEmpty(a["mobile"]) || string.IsNullOrEmpty(a["password"]))
                            throw new ApiError(400, Code.InvalidParameter, "An account needs an email or a mobile, and a password");
                        if (_s.Accounts.Any(x => (a["email"] != null && string.Equals(x.Email, a["email"], StringComparison.OrdinalIgnoreCase)) || (a["mobile"] != null && x.Mobile == a["mobile"])))
                            throw new ApiError(409, Code.InvalidParameter, "The account exists");
                        var account = new Account
                        {
                            Uid = (_s.NextId++).ToString(), Email = a["email"], Mobile = a["mobile"], Password = a["password"], Name = a["name"],
                            Corp = a["corp"] == "1", Expired = a["expired"] == "1",
                        };
                        foreach (var tag in (a["tags"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            account.Tags.Add(new Tag { TagId = (_s.NextId++).ToString(), TagName = tag });
                        if (!string.IsNullOrEmpty(account.Name))
                        {
                            var card = UserFile(account, "EvtaZo_Profile", "mycard.vcf");
                            Directory.CreateDirectory(Path.GetDirectoryName(card));
                            File.WriteAllText(card, "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:" + account.Name + "\r\nEMAIL:" + account.Email + "\r\nEND:VCARD\r\n");
                        }
                        _s.Accounts.Add(account);
                        return new D { { "Uid", account.Uid } };
                    }
                case "publish":
                    {
                        var release = new Release
                        {
                            Product = a["product"], Version = new Version(a["version"]).ToString(), Sandbox = a["sandbox"] == "1" ? "1" : "0",
                            IsMandatory = a["mandatory"] == "1", Size = body.Length,
                        };
                        if (string.IsNullOrEmpty(release.Product) || body.Length == 0) throw new ApiError(400, Code.InvalidParameter, "A release needs a product and a setup");
                        foreach (var key in a.AllKeys.Where(k => k == "note" || (k != null && k.StartsWith("note."))))
                            release.Notes.Add(new Note { Lang = key == "note" ? "" : key.Substring(5).ToLowerInvariant(), IsDefault = key == "note", Text = a[key] });
                        Directory.CreateDirectory(Path.Combine(_data, "setups"));
                        File.WriteAllBytes(SetupPath(release), body);
                        _s.Releases.RemoveAll(r => r.Product == release.Product && r.Sandbox == release.Sandbox);
                        _s.Releases.Add(release);
                        return release;
                    }
            }
            throw new ApiError(404, Code.NotFound, "No admin call " + name);
        }

        static string SetupPath(Release r)
        {
            return Path.Combine(_data, "setups", r.Product + (r.Sandbox == "1" ? ".sandbox" : "") + ".exe");
        }

        /// <summary>The C4U feed: the release of a product code, and its setup.</summary>
        static object Feed(string name, NameValueCollection a)
        {
            var release = _s.Releases.FirstOrDefault(r => r.Product == a["product"] && r.Sandbox == (a["sandbox"] == "1" ? "1" : "0"));
            if (release == null) throw new ApiError(404, Code.NotFound, "Nothing published for " + a["product"]);
            Event("c4u", "call", name, "product", release.Product, "sandbox", release.Sandbox);
            if (name == "setup") return File.ReadAllBytes(SetupPath(release));
            if (name == "check") return release;
            throw new ApiError(404, Code.NotFound, "No feed call " + name);
        }

        /// <summary>Acts as a phone: pairs with the PC that reported the scanner id, or releases it.</summary>
        static object Phone(string name, NameValueCollection a)
        {
            var account = Find(a["user"]);
            var scanner = a["scannerId"];
            if (name == "occupy")
            {
                var token = Issue(account);
                SendToPc(scanner, new D
                {
                    { "type", 206 }, { "uid_mobile", int.Parse(account.Uid) }, { "user_name", account.Name ?? "" },
                    { "account", account.Email ?? account.Mobile }, { "token", token },
                    { "sync_api", Base + (account.Corp ? "corpsync/" : "sync") }, { "product", account.Corp ? "EvtaZo_Business" : "EvtaZo" },
                });
                Event("occupy", "scanner_id", scanner, "uid", account.Uid, "token", token);
                return new D { { "Token", token }, { "Uid", account.Uid } };
            }
            if (name != "release") throw new ApiError(404, Code.NotFound, "No phone call " + name);
            SendToPc(scanner, new D { { "type", 207 }, { "uid_mobile", int.Parse(account.Uid) } });
            Event("release", "scanner_id", scanner, "uid", account.Uid);
            return new D();
        }

        static byte[] Aes(byte[] data, string key, bool encrypt)
        {
            using (var aes = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = Encoding.UTF8.GetBytes(key), IV = _hubIv })
            using (var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                return t.TransformFinalBlock(data, 0, data.Length);
        }

        static void SendToPc(string scanner, D message)
        {
            NetworkStream stream;
            lock (Pcs)
                if (scanner == null || !Pcs.TryGetValue(scanner, out stream))
                    throw new ApiError(404, Code.NotFound, "No PC has reported scanner " + scanner + " to the message hub");
            var cipher = Aes(Encoding.UTF8.GetBytes(Json().Serialize(message)), _phoneKey, true);
            var frame = new byte[16 + cipher.Length];
            BigEndian(frame, 0, frame.Length);
            BigEndian(frame, 4, 2);
            cipher.CopyTo(frame, 16);
            lock (stream) stream.Write(frame, 0, frame.Length);
        }

        static void BigEndian(byte[] b, int at, int value)
        {
            for (var i = 0; i < 4; i++) b[at + i] = (byte)(value >> (24 - 8 * i));
        }

        static byte[] ReadN(Stream s, int n)
        {
            var b = new byte[n];
            for (int read = 0, got; read < n; read += got)
                if ((got = s.Read(b, read, n - read)) == 0) return null;
            return b;
        }

        /// <summary>Reads the PC's frames; its PcInitInfo ({"type":101,"sid":...}) ties the connection to a scanner id.</summary>
        static void HubClient(TcpClient client)
        {
            string scanner = null;
            var stream = client.GetStream();
            try
            {
                byte[] head;
                while ((head = ReadN(stream, 4)) != null)
                {
                    var length = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
                    if (length < 16) throw new InvalidDataException("Bad frame length " + length);
                    var rest = ReadN(stream, length - 4);
                    if (rest == null) break;
                    var version = (rest[0] << 24) | (rest[1] << 16) | (rest[2] << 8) | rest[3];
                    var payload = rest.Skip(12).ToArray();
                    var json = Encoding.UTF8.GetString(version == 2 || version == 3 ? Aes(payload, _pcKey, false) : payload);
                    var message = Json().DeserializeObject(json) as IDictionary<string, object>;
                    if (message != null && Convert.ToInt32(message["type"]) == 101 && message.ContainsKey("sid"))
                    {
                        scanner = Convert.ToString(message["sid"]);
                        lock (Pcs) Pcs[scanner] = stream;
                    }
                    lock (Lock) { Event("hub", "scanner_id", scanner, "json", json); Save(); }
                }
            }
            catch (Exception e) { Console.Error.WriteLine("hub connection: " + e.Message); }
            finally
            {
                lock (Pcs)
                    if (scanner != null && Pcs.ContainsKey(scanner) && Pcs[scanner] == stream) Pcs.Remove(scanner);
                client.Close();
            }
        }
    }
}
