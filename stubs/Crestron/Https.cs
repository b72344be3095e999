// Stand-in for the processor's HTTPS client (Crestron.SimplSharp.Net.Https). The driver's only
// HTTPS call is the licence check, and the licence server can't be had: DispatchAsync stands in
// for a licence server that always refuses. It sends nothing on the network and never answers
// active or trial.
using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType{Post}
    public enum ContentSource{ContentString}
    public enum HTTPS_CALLBACK_ERROR{COMPLETED}

    /// <summary>Nothing is sent, so the address and headers are not kept.</summary>
    public sealed class UrlParser
    {
        public void Parse(string url){}
    }

    public sealed class HttpsHeaders
    {
        public void SetHeaderValue(string name,string value){}
    }

    public sealed class HttpsClientRequest
    {
        readonly UrlParser url=new UrlParser();
        readonly HttpsHeaders header=new HttpsHeaders();
        public UrlParser Url{get{return url;}}
        public HttpsHeaders Header{get{return header;}}
        public RequestType RequestType{get;set;}
        public ContentSource ContentSource{get;set;}
        public string ContentString{get;set;}
    }

    public sealed class HttpsClientResponse
    {
        public int Code{get;set;}
        public string ContentString{get;set;}
    }

    public sealed class HttpsClient
    {
        public enum DISPATCHASYNC_ERROR{PENDING}

        public bool TimeoutEnabled{get;set;}
        public int Timeout{get;set;}
        public bool PeerVerification{get;set;}
        public bool HostVerification{get;set;}
        public bool AllowAutoRedirect{get;set;}

        /// <summary>
        /// Refuses on a pool thread: 403 with status key_required for a blank key in the posted
        /// JSON, else invalid.
        /// </summary>
        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request,Action<HttpsClientResponse,HTTPS_CALLBACK_ERROR> callback)
        {
            string key=(string)JObject.Parse(request.ContentString)["key"];
            var response=new HttpsClientResponse{Code=403,
                ContentString=string.IsNullOrWhiteSpace(key)?"{\"ok\":false,\"status\":\"key_required\"}":"{\"ok\":false,\"status\":\"invalid\"}"};
            ThreadPool.QueueUserWorkItem(delegate{callback(response,HTTPS_CALLBACK_ERROR.COMPLETED);});
            return DISPATCHASYNC_ERROR.PENDING;
        }
    }
}
