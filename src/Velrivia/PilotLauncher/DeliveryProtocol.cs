/*
 * Defines the launcher's network delivery layer. DeliveryContract holds a shared serializer,
 * process and network setup, a manifest acceptance gate and guarded file reads and writes.
 * DeliveryHttps sends an allowlist of API requests and streams release files. Request and Copy
 * both go through Fetch, which reapplies process-wide ServicePointManager settings on every call,
 * builds a request that follows no redirects and uses no proxy, and copies the body into a caller
 * stream under size limits. DeliveryContract.Qualified runs Policy.Qualified first, so a manifest
 * must pass both sets of checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace Velrivia.PilotLauncher {
    /// <summary>
    /// DeliveryContract.Qualified accepts this only if every bool is true, commonReleaseId equals
    /// the manifest's releaseId, and each receipt is 64 lowercase hex characters.
    /// </summary>
    public sealed class DistributionProof {
        public string commonReleaseId,compatibilityContract;
        public string windowsNativeReceiptSha256,macCompatibilityReceiptSha256,serverReceiptSha256;
        public bool windowsNativeAccepted,macCompatible,serverCompatible;
    }
    public static class DeliveryContract {
        public const string Version="1.0.0-preview.2";
        public const string ManifestRoute="/api/v1/windows-release/manifest";
        /// <summary>
        /// The 4194304-character cap equals the largest response body Request allows.
        /// </summary>
        public static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=4194304,RecursionLimit=24};
        /// <summary>
        /// The true argument makes decoding throw on invalid UTF-8 instead of substituting
        /// characters; false omits a byte order mark.
        /// </summary>
        public static readonly System.Text.UTF8Encoding Utf8=new System.Text.UTF8Encoding(false,true);
        /// <summary>
        /// Native layout filled by GetFileInformationByHandle; OrdinaryFile reads only attributes
        /// and links.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]private struct FileInfoNative{public uint attributes;public System.Runtime.InteropServices.ComTypes.FILETIME created,accessed,written;public uint volume,sizeHigh,sizeLow,links,indexHigh,indexLow;}
        [DllImport("kernel32.dll",SetLastError=true)]private static extern bool GetFileInformationByHandle(SafeFileHandle handle,out FileInfoNative information);
        public static void Owner(){if(!Environment.Is64BitProcess)throw new IOException("Нужна 64-битная Windows.");}
        /// <summary>
        /// These are process-wide defaults, so they affect every later web request in the process;
        /// Fetch calls this before each request.
        /// </summary>
        public static void ConfigureNetwork(){ServicePointManager.Expect100Continue=false;ServicePointManager.DefaultConnectionLimit=32;ServicePointManager.UseNagleAlgorithm=false;ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12|SecurityProtocolType.Tls13;}
        /// <summary>
        /// A failure while tuning the service point is ignored, and the request proceeds with
        /// whatever settings it already has.
        /// </summary>
        public static void PrepareRequest(HttpWebRequest request){if(request==null)return;request.KeepAlive=true;request.ProtocolVersion=HttpVersion.Version11;try{ServicePoint point=request.ServicePoint;if(point!=null){point.Expect100Continue=false;point.UseNagleAlgorithm=false;}}catch(Exception){}}
        public static void Qualified(ReleaseManifest m){
            Policy.Qualified(m);DistributionProof d=m.distribution;
            // Null receipts are tested as empty strings, so they fail the hash pattern instead of
            // throwing.
            if(d==null||d.commonReleaseId!=m.releaseId||d.compatibilityContract!="velrivia-full-profile-062-v1"||!d.windowsNativeAccepted||!d.macCompatible||!d.serverCompatible||!Policy.HashPattern.IsMatch(d.windowsNativeReceiptSha256??"")||!Policy.HashPattern.IsMatch(d.macCompatibilityReceiptSha256??"")||!Policy.HashPattern.IsMatch(d.serverReceiptSha256??""))
                throw new IOException("Обновление полной игры ещё проходит согласованную проверку Windows, Mac и сервера.");
        }
        /// <summary>
        /// FileMode.CreateNew throws if the file exists, so nothing is overwritten; Flush(true)
        /// also flushes OS buffers to disk before returning.
        /// </summary>
        public static void PutNew(string path,byte[] bytes){Policy.Ordinary(path);using(FileStream f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){f.Write(bytes,0,bytes.Length);f.Flush(true);}}
        /// <summary>
        /// Length must be 1..maximum, so empty files fail. The loop is needed because
        /// FileStream.Read may return fewer bytes than asked; a short total raises an error.
        /// </summary>
        public static byte[] Read(string path,int maximum){
            OrdinaryFile(path);using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length<1||f.Length>maximum)throw new IOException("Размер служебного файла недопустим.");byte[] b=new byte[(int)f.Length];int at=0,x;while(at<b.Length&&(x=f.Read(b,at,b.Length-at))>0)at+=x;if(at!=b.Length)throw new IOException("Служебный файл неполон.");return b;}
        }
        public static void OrdinaryFile(string path){
            // After Policy.Ordinary checks the path chain, opens the file and rejects it if its
            // link count is not exactly 1 or if attribute bit 0x400 is set.
            Policy.Ordinary(path);using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){FileInfoNative i;if(!GetFileInformationByHandle(f.SafeFileHandle,out i)||i.links!=1||(i.attributes&0x400)!=0)throw new IOException("Связанные файлы релиза запрещены.");}
        }
    }
    /// <summary>
    /// Bytes stays empty for statuses other than 200, 201 and 202, because Fetch returns those
    /// before reading a body.
    /// </summary>
    public sealed class DeliveryResponse {public int Status;public byte[] Bytes;}
    public sealed class DeliveryHttps:IDeliveryFiles {
        private readonly string token;
        /// <summary>
        /// When true, Fetch rewrites routes under Policy.ApiPrefix, and Request allows
        /// registration.
        /// </summary>
        private readonly bool selectedRealm;
        public DeliveryHttps(string sessionToken):this(sessionToken,false){}
        /// <summary>
        /// A token, if given, must be exactly 43 characters from A-Z, a-z, 0-9, '_' and '-'; null
        /// is allowed and sends no Authorization header.
        /// </summary>
        public DeliveryHttps(string sessionToken,bool selected){if(sessionToken!=null&&!System.Text.RegularExpressions.Regex.IsMatch(sessionToken,@"\A[A-Za-z0-9_-]{43}\z"))throw new IOException("Некорректная сессия.");token=sessionToken;selectedRealm=selected;}
        public DeliveryResponse Request(string method,string route,byte[] body,int maximum){
            // Registration is allowed only with selectedRealm and no token; the session, profile
            // and manifest routes are allowed only with the listed methods.
            bool allowed=(route=="/api/v1/session"&&(method=="POST"||method=="DELETE"))||(selectedRealm&&token==null&&route=="/api/v1/register"&&method=="POST")||(route=="/api/v1/profile"&&method=="GET")||(route==DeliveryContract.ManifestRoute&&method=="GET");
            // Bodies over 8192 bytes and limits outside 1..4194304 are refused before any network
            // call.
            if(!allowed||maximum<1||maximum>4194304||(body!=null&&body.Length>8192))throw new IOException("Запрос лаунчера отклонён.");
            // exact is -1 here, so the length is not fixed but the response must be JSON.
            using(MemoryStream response=new MemoryStream()){int status=Fetch(method,route,body,response,-1,maximum);return new DeliveryResponse{Status=status,Bytes=response.ToArray()};}
        }
        public void Copy(string releaseId,string path,Stream output,long bytes){
            // bytes is the manifest-declared size and is passed to Fetch as both the exact and the
            // maximum length.
            if(token==null||!Policy.ReleasePattern.IsMatch(releaseId??"")||bytes<0||bytes>Policy.MaxFileBytes)throw new IOException("Загрузка релиза отклонена.");Policy.RelativePath(path);
            // Each segment is escaped on its own so the '/' separators stay literal: "bin/My
            // Game.exe" becomes "bin/My%20Game.exe".
            string route="/api/v1/windows-release/files/"+releaseId+"/"+String.Join("/",path.Split('/').Select(Uri.EscapeDataString));
            if(Fetch("GET",route,null,output,bytes,bytes)!=200)throw new IOException("Полный клиент пока недоступен для скачивания.");
        }
        private int Fetch(string method,string route,byte[] body,Stream output,long exact,long maximum){
            DeliveryContract.ConfigureNetwork();
            // Replaces the first 8 characters, "/api/v1/", with the prefix: "/api/v1/profile"
            // becomes Policy.ApiPrefix + "/profile".
            string path=selectedRealm?Policy.ApiPrefix+"/"+route.Substring(8):route;
            HttpWebRequest request=(HttpWebRequest)WebRequest.Create(Policy.Origin+path);request.Method=method;request.AllowAutoRedirect=false;request.Proxy=null;request.Timeout=30000;request.ReadWriteTimeout=30000;
            DeliveryContract.PrepareRequest(request);
            // With decompression off, ContentLength counts the bytes actually read, which the size
            // checks below depend on.
            request.AutomaticDecompression=DecompressionMethods.None;request.UserAgent="Velrivia-Windows-Launcher/"+DeliveryContract.Version;request.Accept="application/json";
            if(token!=null)request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
            if(body!=null){request.ContentType="application/json; charset=utf-8";request.ContentLength=body.Length;using(Stream x=request.GetRequestStream())x.Write(body,0,body.Length);}
            HttpWebResponse response;
            // HTTP error statuses raise WebException but still carry a response, so their codes go
            // back to the caller; only failures with no response become an IOException.
            try{response=(HttpWebResponse)request.GetResponse();}catch(WebException failure){response=failure.Response as HttpWebResponse;if(response==null)throw new IOException("Нет связи с тестовым сервером. Повторите позже.");}
            using(response){
                // A redirect is refused if the status is 3xx or if any response carries a Location
                // header, even a 200.
                int status=(int)response.StatusCode;if((status>=300&&status<400)||response.Headers[HttpResponseHeader.Location]!=null)throw new IOException("Перенаправление загрузки запрещено.");
                if((status!=200&&status!=201&&status!=202&&status!=204))return status;
                // Any Content-Encoding is rejected. Downloads need Content-Length equal to exact,
                // and a declared length above maximum fails before reading.
                if(status==204)return status;if(!String.IsNullOrEmpty(response.ContentEncoding)||(exact>=0&&response.ContentLength!=exact)||response.ContentLength>maximum)throw new IOException("Сервер вернул неподходящий размер файла.");
                if(exact<0&&!(response.ContentType??"").StartsWith("application/json",StringComparison.OrdinalIgnoreCase))throw new IOException("Сервер вернул неподходящий ответ.");
                // The test copied > maximum - x avoids overflow in copied + x. With maximum 100000
                // and copied 65536, a 65536-byte read throws because 65536 > 34464. Output may
                // already hold part of the data when this throws.
                using(Stream y=response.GetResponseStream()){byte[] chunk=new byte[65536];long copied=0;int x;while((x=y.Read(chunk,0,chunk.Length))>0){if(copied>maximum-x)throw new IOException("Размер загрузки превышен.");output.Write(chunk,0,x);copied+=x;}if(exact>=0&&copied!=exact)throw new IOException("Загрузка оборвалась; текущая версия сохранена.");}
                return status;
            }
        }
    }
    public sealed class DeliveryActivation {public string releaseId,attemptId,manifestSha256;public int releaseSequence;}
}
