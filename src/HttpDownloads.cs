using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SyviRix {
    /// <summary>
    /// Reads a response body with a size bound. Progress is measured in received bytes against the
    /// declared length, reported from 0 to 100 and never going down.
    /// </summary>
    internal static class DownloadProgress {
        internal static async Task<byte[]> Read(HttpContent content,Action<int> progress,CancellationToken cancel,long max=Data.MaxDownloadBytes) {
            var length=content.Headers.ContentLength; int reported=-1;
            Action<int> report=value=>{ if(progress!=null&&value>reported){reported=value;progress(value);} };
            report(0);
            using(var input=await content.ReadAsStreamAsync()) using(var buffer=new MemoryStream()) {
                var chunk=new byte[81920]; int read;
                while((read=await input.ReadAsync(chunk,0,chunk.Length,cancel))>0) {
                    if(buffer.Length+read>max) throw new IOException("Transferência acima do limite permitido.");
                    buffer.Write(chunk,0,read);
                    // Without a declared length there is nothing to measure against, so the value
                    // stays at 0 until the end.
                    if(length.HasValue&&length.Value>0) report((int)Math.Min(99,buffer.Length*100/length.Value));
                }
                if(length.HasValue&&buffer.Length!=length.Value) throw new IOException("Transferência incompleta.");
                report(100); return buffer.ToArray();
            }
        }
    }
    internal static class HttpDownloads {
        internal static Task<byte[]> ReadBounded(HttpResponseMessage response,long max,Action<int> progress,CancellationToken cancel) { return DownloadProgress.Read(response.Content,progress,cancel,max); }
    }
}
