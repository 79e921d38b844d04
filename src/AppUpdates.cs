using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyviRix {
 internal static class AppUpdates {
  internal const string CurrentVersion="1.5.13";
  internal const string DownloadUrl="https://syvirix.example/downloads/SyviRix.exe";
  internal const string VersionUrl="https://syvirix.example/api/desktop/version";
  /// <summary>
  /// A release counts only if every field matches. It needs at least three version parts (Build is
  /// -1 for "1.6"), must be strictly newer than 1.5.13, and must use this exact url, a
  /// 64-character lowercase hex sha256 and platform x64.
  /// </summary>
  internal static bool IsNewer(Dictionary<string,object>release){
   Version c,n;
   return Version.TryParse(CurrentVersion,out c)&&Version.TryParse(Data.Text(release,"version"),out n)&&n.Build>=0&&n>c&&Data.Text(release,"url")==DownloadUrl&&Regex.IsMatch(Data.Text(release,"sha256"),"^[a-f0-9]{64}$")&&Data.Text(release,"platform")=="x64";
  }
  /// <summary>
  /// Public GET with no key or token: a redirect, a body over 16 KiB or anything that is not a
  /// valid newer release gives null; a lost connection throws HttpRequestException.
  /// </summary>
  internal static async Task<Dictionary<string,object>> Check(HttpMessageHandler handler){
   using(var client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false},handler==null){Timeout=TimeSpan.FromSeconds(20)})
   using(var response=await client.GetAsync(Api.Address(VersionUrl),HttpCompletionOption.ResponseHeadersRead)){
    if(response.StatusCode!=HttpStatusCode.OK)return null;
    Dictionary<string,object> release;
    try{release=Data.Object(Data.Json.DeserializeObject(Encoding.UTF8.GetString(await HttpDownloads.ReadBounded(response,16*1024,null,CancellationToken.None))));}
    catch(Exception error) when(error is IOException||error is ArgumentException||error is InvalidOperationException){return null;}
    return IsNewer(release)?release:null;
   }
  }
 }
}
