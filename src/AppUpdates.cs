using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SyviRix {
 internal static class AppUpdates {
  internal const string CurrentVersion="1.5.13";
  internal const string DownloadUrl="https://updates.example/downloads/setup.exe";
  /// <summary>
  /// A release counts only if every field matches. It needs at least three version parts (Build is
  /// -1 for "1.6"), must be strictly newer than 1.5.13, and must use this exact download URL, a
  /// 64-character lowercase hex sha256 and x64.
  /// </summary>
  internal static bool IsNewer(Dictionary<string,object>release){
   Version c,n;
   return Version.TryParse(CurrentVersion,out c)&&Version.TryParse(Data.Text(release,"version"),out n)&&n.Build>=0&&n>c&&Data.Text(release,"download_url")==DownloadUrl&&Regex.IsMatch(Data.Text(release,"sha256"),"^[a-f0-9]{64}$")&&Data.Text(release,"architecture")=="x64";
  }
 }
}
