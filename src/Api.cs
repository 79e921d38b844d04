using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyviRix {
    /// <summary>
    /// Client of the SyviRix service. Replies are JSON objects; a non-success status becomes an
    /// ApiException, while a reply that never arrived stays an HttpRequestException.
    /// </summary>
    internal sealed class Api : IDisposable {
        internal const string Service="https://service.example";
        readonly HttpClient client;
        internal string Token=string.Empty;
        /// <summary>
        /// A shop session (signed in to buy a key) reaches account and payment routes under
        /// /api/desktop/shop; every other route keeps its path.
        /// </summary>
        internal bool ShopMode;
        /// <summary>
        /// A null handler means the real network.
        /// </summary>
        internal Api(HttpMessageHandler handler) { client=handler==null?new HttpClient():new HttpClient(handler); }
        /// <summary>
        /// The SYVIRIX_SERVICE setting (for example http://127.0.0.1:5080) replaces the scheme and
        /// host of a service address; without it the address is kept as written.
        /// </summary>
        internal static string Address(string url) {
            var setting=Environment.GetEnvironmentVariable("SYVIRIX_SERVICE");
            if(string.IsNullOrEmpty(setting)) return url;
            var uri=new Uri(url); return setting.TrimEnd('/')+uri.PathAndQuery;
        }
        string Route(string path) {
            if(ShopMode&&(path.StartsWith("/api/desktop/account")||path.StartsWith("/api/desktop/payments"))) path="/api/desktop/shop"+path.Substring("/api/desktop".Length);
            return Address(Service+path);
        }
        async Task<HttpResponseMessage> Send(string path,string method,object body,HttpCompletionOption option) {
            var request=new HttpRequestMessage(new HttpMethod(method),Route(path));
            if(body!=null) request.Content=new StringContent(Data.Json.Serialize(body),Encoding.UTF8,"application/json");
            if(Token.Length>0) request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Token);
            var response=await client.SendAsync(request,option);
            if(response.IsSuccessStatusCode) return response;
            using(response) {
                IEnumerable<string> values; string state=response.Headers.TryGetValues("X-SyviRix-Checkout-State",out values)?string.Join(",",values):string.Empty;
                var message="O servidor recusou a solicitação ("+(int)response.StatusCode+").";
                try { var reply=Data.Object(Data.Json.DeserializeObject(await response.Content.ReadAsStringAsync())); var text=Data.Text(reply,"error"); if(text.Length>0) message=text; } catch(Exception) {}
                throw new ApiException(message,(int)response.StatusCode,state);
            }
        }
        internal async Task<Dictionary<string,object>> Call(string path,string method,object body) {
            using(var response=await Send(path,method,body,HttpCompletionOption.ResponseContentRead)) {
                var text=await response.Content.ReadAsStringAsync();
                return text.Trim().Length==0?new Dictionary<string,object>():Data.Object(Data.Json.DeserializeObject(text));
            }
        }
        internal async Task<byte[]> Bytes(string path,string method,object body,Action<int> progress) {
            using(var response=await Send(path,method,body,HttpCompletionOption.ResponseHeadersRead)) return await HttpDownloads.ReadBounded(response,Data.MaxDownloadBytes,progress,CancellationToken.None);
        }
        /// <summary>
        /// One page of 20 records of one kind: jobs, purchases or trials.
        /// </summary>
        internal Task<Dictionary<string,object>> History(string kind,int offset) { return Call("/api/desktop/history?kind="+Uri.EscapeDataString(kind)+"&offset="+offset+"&limit=20","GET",null); }
        internal Task<Dictionary<string,object>> LoginAsync(string identifier,string password) { return Call("/api/desktop/shop/login","POST",new Dictionary<string,object>{{"identifier",identifier},{"password",password}}); }
        internal Task<Dictionary<string,object>> RegisterAsync(string name,string email,string phone,string password) { return Call("/api/desktop/shop/register","POST",new Dictionary<string,object>{{"name",name},{"email",email},{"phone",phone},{"password",password}}); }
        public void Dispose() { client.Dispose(); }
    }
    /// <summary>
    /// A reply with a non-success status. State carries X-SyviRix-Checkout-State, which tells a
    /// confirmed FAILED checkout from an unknown outcome.
    /// </summary>
    internal sealed class ApiException : Exception {
        internal readonly int Code; internal readonly string State;
        internal ApiException(string message,int code,string state) : base(message) { Code=code; State=state??string.Empty; }
    }
}
