using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SyviRix {
    /// <summary>
    /// JSON, hashing, protected storage and file checks shared by every part of the program.
    /// </summary>
    internal static class Data {
        /// <summary>
        /// Upper bound for any download held in memory: the Node runtime and the Epson package fit
        /// well inside it.
        /// </summary>
        internal const long MaxDownloadBytes=256L*1024*1024;
        internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer{MaxJsonLength=int.MaxValue}; } }
        /// <summary>
        /// A missing key or a null value reads as an empty string; numbers use the invariant culture.
        /// </summary>
        internal static string Text(Dictionary<string,object> value, string key) {
            object item; return value!=null&&value.TryGetValue(key,out item)&&item!=null?Convert.ToString(item,CultureInfo.InvariantCulture):string.Empty;
        }
        /// <summary>
        /// The same dictionary instance is returned, so changes through it reach the parent object;
        /// null gives a new empty object and any other value is not an object.
        /// </summary>
        internal static Dictionary<string,object> Object(object value) {
            if(value==null) return new Dictionary<string,object>();
            var result=value as Dictionary<string,object>;
            if(result==null) throw new InvalidDataException("Resposta do servidor em formato inesperado.");
            return result;
        }
        internal static string Hash(byte[] bytes) {
            using(var sha=SHA256.Create()) { var sum=sha.ComputeHash(bytes); var text=new StringBuilder(sum.Length*2); foreach(var b in sum) text.Append(b.ToString("x2")); return text.ToString(); }
        }
        /// <summary>
        /// The bytes go to a temporary file in the same folder that then replaces the target, so a
        /// reader sees either the old file or the new one, never a partial write.
        /// </summary>
        internal static void Write(string path, byte[] bytes) {
            var folder=Path.GetDirectoryName(Path.GetFullPath(path)); Directory.CreateDirectory(folder);
            var temp=Path.Combine(folder,"."+Path.GetFileName(path)+"."+Guid.NewGuid().ToString("N")+".tmp");
            try {
                using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { stream.Write(bytes,0,bytes.Length); stream.Flush(true); }
                if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
            } finally { if(File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// The JSON is encrypted with DPAPI for the current Windows user before it reaches the disk.
        /// </summary>
        internal static void SaveSecret(string path, Dictionary<string,object> value) {
            var plain=Encoding.UTF8.GetBytes(Json.Serialize(value));
            try { Write(path,ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser)); } finally { Array.Clear(plain,0,plain.Length); }
        }
        internal static Dictionary<string,object> LoadSecret(string path) {
            var plain=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser);
            try { return Object(Json.DeserializeObject(Encoding.UTF8.GetString(plain))); } finally { Array.Clear(plain,0,plain.Length); }
        }
        /// <summary>
        /// Creates the folder and, on Windows, gives the current user alone full control with no
        /// inherited entries. Mono has no Windows ACL or SID, so there the folder is only created.
        /// </summary>
        internal static void SecureDirectory(string path) {
            var folder=Directory.CreateDirectory(path);
            if(Environment.OSVersion.Platform!=PlatformID.Win32NT) return;
            var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
            folder.SetAccessControl(security);
        }
        /// <summary>
        /// True for a PE image whose COFF machine field is AMD64 (0x8664).
        /// </summary>
        internal static bool IsX64Pe(string path) {
            try {
                using(var reader=new BinaryReader(File.OpenRead(path))) {
                    if(reader.BaseStream.Length<0x40||reader.ReadUInt16()!=0x5A4D) return false;
                    reader.BaseStream.Position=0x3C; var header=reader.ReadInt32();
                    if(header<0||header+6>reader.BaseStream.Length) return false;
                    reader.BaseStream.Position=header;
                    return reader.ReadUInt32()==0x00004550&&reader.ReadUInt16()==0x8664;
                }
            } catch(IOException) { return false; }
        }
        /// <summary>
        /// Keys are "RI-" followed by 61 characters (current format) or 64 (historic format).
        /// </summary>
        internal static bool IsLicenseKey(string key) { return key!=null&&Regex.IsMatch(key,"^RI-(?:[A-Za-z0-9_-]{61}|[A-Za-z0-9_-]{64})$"); }
        /// <summary>
        /// Client for public downloads; credentials decides whether the Windows login is offered to
        /// the server. Time limits come from the caller's cancellation.
        /// </summary>
        internal static HttpClient Client(bool credentials) {
            return new HttpClient(new HttpClientHandler{UseDefaultCredentials=credentials,UseCookies=false,AllowAutoRedirect=true}){Timeout=System.Threading.Timeout.InfiniteTimeSpan};
        }
    }
}
