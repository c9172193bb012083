/*
 * Builds the request address for sending one feedback entry. The constructor stores the fields,
 * and RequestUriString puts them into a query string on a fixed upload endpoint. It picks the test
 * endpoint when ApiBase reports a pre-release or sandbox environment. Data returns null, and
 * HandleOkResponse does nothing with the reply.
 */
using System;
using System.Net;

namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    public class ApiFeedBack: WellaFen.Tianshu.WebService.ApiPostBase
    {
        
        protected override object Data
        {
            get { return null; }
        }
        private string _id { get; set; }
        private string _email { get; set; }
        private string _phone { get; set; }
        private string _content { get; set; }
        private string _title { get; set; }
        private string _product { get; set; }
        private string _version { get; set; }
        private string _platform { get; set; }

        public ApiFeedBack(string id, string email, string phone, string content, string title, string product, string version,string platform)
        {
            _id = id;
            _email = email;
            _phone = phone;
            _content = content;
            _title = title;
            _product = product;
            _version = version;
            _platform = platform;
        }
        protected override string RequestUriString
        {
            get {
                const string product = @"http://d2100.sync-service.example/sync/upload_feedback";
                const string sandbox = @"http://d2100.sync-service.example/sync/upload_feedback_test";
                const string para = @"?id={0}&email={1}&content={2}&title={3}&product={4}&version={5}&platform={6}&userfeedback=1";
                // Each value is URL-escaped, and null becomes empty, before formatting. A title of
                // "a&b" is sent as "a%26b", so it cannot split into extra parameters. The array
                // order must match the {0} to {6} slots in para.
                return (WellaFen.Tianshu.WebService.ApiBase.IsPre||WellaFen.Tianshu.WebService.ApiBase.IsSandbox ? sandbox : product) + string.Format(para, Array.ConvertAll(new[] { _id, _email, _content, _title, _product, _version, _platform }, v => Uri.EscapeDataString(v ?? string.Empty)));
            }
        }
        protected override void HandleOkResponse(HttpWebResponse response)
        {

        }
    }
}
