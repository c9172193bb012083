// Stand-in for WellaFen.C4U, the maker's updater (not to be had), written from the app's calls.
// It asks the update feed (the stand-in service, stubs/CloudStandIn) about a product code and
// downloads and starts the product's setup program.
// Setting (environment variable, else the host program's appSettings key, else the default):
//   C4UFeedUrl   address of the update feed   default http://127.0.0.1:18080/c4u/
// Feed: GET <feed>check?product=<code>&sandbox=<0|1> answers
//   {"Version":"1.2.3.4","IsMandatory":false,"Size":n,"Notes":[{"Lang":"en-us","IsDefault":true,"Text":"..."}]}
//   or 404 when nothing is published for the code;
// GET <feed>setup?product=<code>&sandbox=<0|1> gives the setup program (Size bytes).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WellaFen.C4U
{
    public enum UpdateState { Idle, Checking, NeedDownload, Downloading, CanInstall }

    /// <summary>The app names a result by the online product, the About window by what is to be
    /// done; names that mean the same share a value. "Old": the update was already downloaded.</summary>
    public enum CheckResult
    {
        Uptodate = 0,
        NeedUpdate = 1,
        OnlineProductIsNew = 1,
        NeedInstall = 2,
        OnlineProductIsOld = 2,
    }

    public class Note
    {
        /// <summary>Lower-case culture name, e.g. "zh-cn".</summary>
        public string Lang { get; set; }
        public bool IsDefault { get; set; }
        public string Text { get; set; }
    }

    public class Product
    {
        public Version Version { get; set; }
        public bool IsMandatory { get; set; }
        public List<Note> Notes { get; set; }
        internal long Size { get; set; }
    }

    public class UpdateManager
    {
        private static readonly UpdateManager _instance = new UpdateManager();
        private string _code;
        private string _workFolder;
        private bool _sandbox;

        public static UpdateManager Instance { get { return _instance; } }

        public UpdateState UpdateState { get; private set; }

        /// <summary>The product found newer by the last check.</summary>
        public Product Product { get; private set; }

        public event EventHandler<CheckUpdateEventArgs> CheckUpdateCompleted;
        public event EventHandler<CheckUpdateErrorEventArgs> CheckUpdateError;
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
        public event EventHandler DownloadCompleted;
        public event EventHandler<DownloadErrorEventArgs> DownloadError;

        private string SetupPath
        {
            get { return Path.Combine(_workFolder, _code + "_" + Product.Version + "_setup.exe"); }
        }

        private string Feed(string what)
        {
            var feed = Environment.GetEnvironmentVariable("C4UFeedUrl");
            try { if (string.IsNullOrEmpty(feed)) feed = ConfigurationManager.AppSettings["C4UFeedUrl"]; }
            catch (ConfigurationException) { }
            if (string.IsNullOrEmpty(feed)) feed = "http://127.0.0.1:18080/c4u/";
            return feed.TrimEnd('/') + "/" + what + "?product=" + Uri.EscapeDataString(_code) + "&sandbox=" + (_sandbox ? "1" : "0");
        }

        /// <summary>Checks on a background thread whether the feed has a newer product than current;
        /// the answer comes as CheckUpdateCompleted or CheckUpdateError.</summary>
        public void CheckUpdateAsync(Version current, string productCode, string workFolder, bool isTest)
        {
            _code = productCode;
            _workFolder = workFolder;
            _sandbox = isTest;
            UpdateState = UpdateState.Checking;
            new Thread(() =>
            {
                try
                {
                    var product = Fetch();
                    var result = CheckResult.Uptodate;
                    UpdateState = UpdateState.Idle;
                    if (product != null && product.Version > current)
                    {
                        Product = product;
                        var setup = new FileInfo(SetupPath);
                        result = setup.Exists && setup.Length == product.Size ? CheckResult.NeedInstall : CheckResult.NeedUpdate;
                        UpdateState = result == CheckResult.NeedInstall ? UpdateState.CanInstall : UpdateState.NeedDownload;
                    }
                    Raise(CheckUpdateCompleted, new CheckUpdateEventArgs(result, product));
                }
                catch (Exception e)
                {
                    UpdateState = UpdateState.Idle;
                    Raise(CheckUpdateError, new CheckUpdateErrorEventArgs(e));
                }
            }) { IsBackground = true, Name = "C4U check" }.Start();
        }

        private Product Fetch()
        {
            FeedAnswer answer;
            try
            {
                using (var response = WebRequest.Create(Feed("check")).GetResponse())
                using (var stream = response.GetResponseStream())
                    answer = (FeedAnswer)new DataContractJsonSerializer(typeof(FeedAnswer)).ReadObject(stream);
            }
            catch (WebException e)
            {
                var r = e.Response as HttpWebResponse;
                if (r != null && r.StatusCode == HttpStatusCode.NotFound) return null;
                throw;
            }
            return new Product { Version = new Version(answer.Version), IsMandatory = answer.IsMandatory, Size = answer.Size, Notes = answer.Notes ?? new List<Note>() };
        }

        [DataContract]
        private class FeedAnswer
        {
            [DataMember] public string Version { get; set; }
            [DataMember] public bool IsMandatory { get; set; }
            [DataMember] public long Size { get; set; }
            [DataMember] public List<Note> Notes { get; set; }
        }

        /// <summary>Downloads the found product's setup into the work folder on a background thread,
        /// with DownloadProgressChanged, then DownloadCompleted or DownloadError.</summary>
        public void DownloadUpdateAsync()
        {
            if (Product == null) throw new InvalidOperationException("No update has been found.");
            UpdateState = UpdateState.Downloading;
            new Thread(() =>
            {
                try
                {
                    var part = SetupPath + ".part";
                    using (var response = WebRequest.Create(Feed("setup")).GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var output = File.Create(part))
                    {
                        var total = response.ContentLength > 0 ? response.ContentLength : Product.Size;
                        var watch = Stopwatch.StartNew();
                        long done = 0, last = 0;
                        var buffer = new byte[65536];
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            done += n;
                            var now = watch.ElapsedMilliseconds;
                            if (now - last < 200 && done < total) continue;
                            Raise(DownloadProgressChanged, new DownloadProgressEventArgs(done, total, now - last));
                            last = now;
                        }
                        if (done != Product.Size) throw new IOException(string.Format("Setup download ended at {0} of {1} bytes.", done, Product.Size));
                    }
                    File.Delete(SetupPath);
                    File.Move(part, SetupPath);
                    UpdateState = UpdateState.CanInstall;
                    Raise(DownloadCompleted, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    UpdateState = UpdateState.NeedDownload;
                    Raise(DownloadError, new DownloadErrorEventArgs(e));
                }
            }) { IsBackground = true, Name = "C4U download" }.Start();
        }

        /// <summary>Starts the downloaded setup program.</summary>
        public void InstallUpdate()
        {
            if (UpdateState != UpdateState.CanInstall) throw new InvalidOperationException("No setup has been downloaded.");
            Process.Start(new ProcessStartInfo(SetupPath) { UseShellExecute = true });
        }

        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null) handler(this, e);
        }

        private void Raise(EventHandler handler, EventArgs e)
        {
            if (handler != null) handler(this, e);
        }

        public class CheckUpdateEventArgs : EventArgs
        {
            public CheckUpdateEventArgs(CheckResult result, Product product) { Result = result; Product = product; }
            public CheckResult Result { get; private set; }
            public Product Product { get; private set; }
        }

        public class CheckUpdateErrorEventArgs : EventArgs
        {
            public CheckUpdateErrorEventArgs(Exception exception) { Exception = exception; }
            public Exception Exception { get; private set; }
        }

        public class DownloadProgressEventArgs : EventArgs
        {
            public DownloadProgressEventArgs(long downloaded, long total, long spanTime) { DownloadedSize = downloaded; TotalSize = total; SpanTime = spanTime; }
            public long DownloadedSize { get; private set; }
            public long TotalSize { get; private set; }
            /// <summary>Milliseconds since the previous progress event.</summary>
            public long SpanTime { get; private set; }
        }

        public class DownloadErrorEventArgs : EventArgs
        {
            public DownloadErrorEventArgs(Exception exception) { Exception = exception; }
            public Exception Exception { get; private set; }
        }
    }
}
