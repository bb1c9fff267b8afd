/*
 * Defines the signed release manifest and the checks the launcher runs before trusting it.
 * VerifiedRelease.Verify parses a JSON envelope and checks an RSA SHA-256 signature over the
 * decoded payload with a key of at least 3072 bits. Only then does it deserialize the payload and
 * validate version, channel, dates, entry point and file list. Policy holds the constants,
 * patterns, path validation and hashing shared with the delivery code. Child and HashFile combine
 * RelativePath or GetFullPath with Ordinary, so a path on disk is checked for containment and for
 * reparse points among its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Velrivia.PilotLauncher {
    /// <summary>
    /// Field names are lowercase so JavaScriptSerializer maps the JSON keys directly; Verify checks
    /// schema, protocol, channel, dates, entry point and files.
    /// </summary>
    public sealed class ReleaseManifest {
        public int schemaVersion, launcherProtocol, releaseSequence;
        public string channel, releaseId, createdUtc, expiresUtc, entryPoint, clientKind;
        public Qualification qualification;
        public DistributionProof distribution;
        public BaseInstallationProof baseInstallation;
        public List<ReleaseFile> files;
    }
    /// <summary>
    /// Policy.Qualified requires every bool true and receiptSha256 to match HashPattern.
    /// </summary>
    public sealed class Qualification {
        public bool endpointIsolation, independentProfiles, durableRestart, privateDistribution, relocatable, dedicatedOwner;
        public string receiptSha256;
    }
    /// <summary>
    /// The base-only install record inside a signed manifest; BaseContract.Verify checks each field.
    /// </summary>
    public sealed class BaseInstallationProof {
        public string format, platform, commonReleaseId, nativeVersion, nativeFormat, publisherKeySha256, sourceProgramEnvelopeSha256, inventorySha256;
        public bool baseOnly, gameplayAllowed, contentRequired, factoryRequired;
        public int fileCount;
        public long totalBytes;
    }
    public sealed class ReleaseFile { public string path, sha256; public long bytes; }
    public sealed class SignedEnvelope { public string payload, signature; }
    public sealed class CurrentRelease { public string releaseId, manifestSha256; public int releaseSequence; }
    public static class Policy {
        public const int Protocol=1;
        public const string Channel="test";
        public const string WindowsOwner="VelriviaTest";
        /// <summary>
        /// Origin and ApiPrefix are static fields rather than constants, so they can be reassigned
        /// at runtime; Fetch reads both on each request.
        /// </summary>
        public static string Origin = "https://test.pilot-host.example";
        public static string ApiPrefix = "/api/v1/mac-import";
        public const string TrustedPublicKeyXml="<RSAKeyValue><Modulus>w5MfGlteuztCxCAQIcBp/J44dnnSLDdp4V4WVsmkdAlZejRTFnf0Bf3i18VTJAq9+a1kfDjXEbdbuBk0mgKynRY7n0shVd1fW8cL0Z6dR23ptJJQKdzvFS7te17G7ZmpHts/Tl4yvFVWwtVJ1X+bXER98cDZkNlVbcSLvbaAwC30tAfWGxKlyuMBYjXkIFhUNydFA53zpUYyw1e9QQcuvMO/R5kvz2L72bG8x4k0YmUfme8RPALVOYx2svveknfbUmOQMCQ2A+fGP/Zxw8x4CumFcyvSC/WFobMxCmtaRvAfEI/B1bK2lRDPCWG/4uqS6PBNZ7FUq1L9QwhWVvL/laJcXObKHx8X9EMifCJ5xXnqnJiaydiFh76uG7i4FgFFLqd7s71kmKLwyqhQ/lovYPIokqqLt37wRr75HXCwXcFnp+bmQgUq+lcGFUdHjfEIDo7Md54UF0L/SPjNVfIek7c5fdmdzgt/RxjefD6TB5dSoSmXNHUUKtEEOd3qbsxZ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// 1073741824 is 1 GiB per file; 25769803776 is 24 GiB for a whole release.
        /// </summary>
        public const long MaxFileBytes=1073741824L, MaxReleaseBytes=25769803776L;
        /// <summary>
        /// Only lowercase hex matches, which is the form Hex produces.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex HashPattern=new System.Text.RegularExpressions.Regex("^[a-f0-9]{64}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// A release id is 1 to 64 lowercase letters, digits or hyphens and cannot start with a
        /// hyphen.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex ReleasePattern=new System.Text.RegularExpressions.Regex("^[a-z0-9][a-z0-9-]{0,63}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// A segment is 1 to 120 characters and must start with a letter, digit or underscore, so
        /// "." and ".." never match.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SegmentPattern=new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_][A-Za-z0-9_. -]{0,119}$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches reserved device names with or without an extension, in any case, such as
        /// "nul.txt" or "COM1".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DevicePattern=new System.Text.RegularExpressions.Regex("^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:[.]|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        public static string RelativePath(string value){
            // Paths are relative, use '/' only and are at most 220 characters. An empty segment
            // from "a//b" or a trailing '/' fails SegmentPattern.
            if(String.IsNullOrEmpty(value)||value.Length>220||value.Contains("\\")||value.StartsWith("/",StringComparison.Ordinal))throw new IOException("Недопустимый путь пакета.");
            // Windows trims trailing dots and spaces from names, so such segments could resolve to
            // a different file than listed.
            foreach(string s in value.Split(new[]{'/'}))if(!SegmentPattern.IsMatch(s)||s.EndsWith(".",StringComparison.Ordinal)||s.EndsWith(" ",StringComparison.Ordinal)||DevicePattern.IsMatch(s))throw new IOException("Недопустимое имя файла пакета.");
            return value;
        }
        public static void Ordinary(string target){
            string current=Path.GetFullPath(target);
            // Walks from the full path up to the root and rejects any existing component marked
            // ReparsePoint. Missing components are skipped, so PutNew can check a path before
            // creating it.
            while(!String.IsNullOrEmpty(current)){if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылки и junction в каталоге запуска запрещены.");current=Path.GetDirectoryName(current);}
        }
        public static string Child(string root,string relative){
            // The root gets exactly one trailing separator so that "C:\rel" cannot prefix-match a
            // sibling such as "C:\release2".
            RelativePath(relative); string root2=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            string combined=Path.GetFullPath(Path.Combine(root2,relative.Replace('/',Path.DirectorySeparatorChar)));
            if(!combined.StartsWith(root2,StringComparison.OrdinalIgnoreCase))throw new IOException("Файл выходит за каталог релиза.");
            Ordinary(combined);return combined;
        }
        public static string Hash(byte[] bytes){using(SHA256 sha=SHA256.Create())return Hex(sha.ComputeHash(bytes));}
        /// <summary>
        /// Streams the file into SHA-256 after the reparse-point check on its path.
        /// </summary>
        public static string HashFile(string file){Ordinary(file);using(SHA256 sha=SHA256.Create()){using(FileStream x=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))return Hex(sha.ComputeHash(x));}}
        private static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
        public static void Qualified(ReleaseManifest m){
            Qualification q=m.qualification;
            // clientKind must equal this exact string, on top of every qualification flag.
            if(m.clientKind!="velrivia-native-pilot"||q==null||!q.endpointIsolation||!q.independentProfiles||!q.durableRestart||!q.privateDistribution||!q.relocatable||!q.dedicatedOwner||!HashPattern.IsMatch(q.receiptSha256??""))
                throw new IOException("Полный клиент ещё не прошёл приёмку для выдачи тестерам. Загрузка и Play закрыты.");
        }
    }
    public sealed class VerifiedRelease {
        public ReleaseManifest Manifest { get; private set; }
        public byte[] EnvelopeBytes { get; private set; }
        public string EnvelopeHash { get; private set; }
        /// <summary>
        /// allowExpired skips only the expires &lt;= now test; the creation-time, ordering and
        /// lifetime limits still apply.
        /// </summary>
        public static VerifiedRelease Verify(byte[] envelopeBytes,string publicKeyXml,DateTime now,bool allowExpired=false){
            if(String.IsNullOrEmpty(publicKeyXml))throw new IOException("Ключ публикации ещё не установлен. Тестовый релиз не опубликован.");
            if(envelopeBytes==null||envelopeBytes.Length<1||envelopeBytes.Length>4194304)throw new IOException("Манифест превышает допустимый размер.");
            JavaScriptSerializer serializer=new JavaScriptSerializer(){MaxJsonLength=4194304,RecursionLimit=16};
            // Strict UTF-8 decoding throws on invalid bytes; this serializer uses a recursion
            // limit of 16, not the shared 24.
            UTF8Encoding utf8=new UTF8Encoding(false,true);SignedEnvelope e=serializer.Deserialize<SignedEnvelope>(utf8.GetString(envelopeBytes));
            if(e==null||e.payload==null||e.signature==null)throw new IOException("Нет подписанного манифеста.");
            // Malformed base64 makes Convert.FromBase64String throw FormatException, not
            // IOException.
            byte[] payload=Convert.FromBase64String(e.payload),signature=Convert.FromBase64String(e.signature);
            if(payload.Length<1||payload.Length>2097152||signature.Length<256||signature.Length>1024)throw new IOException("Некорректная подпись пакета.");
            // The signature covers the raw payload bytes and is checked before they are parsed.
            // PersistKeyInCsp = false keeps the imported key out of a stored container.
            using(RSACryptoServiceProvider provider=new RSACryptoServiceProvider()){provider.PersistKeyInCsp=false;provider.FromXmlString(publicKeyXml);if(provider.KeySize<3072||!provider.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new IOException("Подпись пакета не подтверждена.");}
            ReleaseManifest m=serializer.Deserialize<ReleaseManifest>(utf8.GetString(payload));
            if(m==null||m.schemaVersion!=1||m.launcherProtocol!=Policy.Protocol||m.channel!=Policy.Channel||!Policy.ReleasePattern.IsMatch(m.releaseId??"")||m.releaseSequence<1)throw new IOException("Версия или канал пакета не поддерживаются.");
            DateTime created,expires;
            // Both times must be exactly "yyyy-MM-ddTHH:mm:ssZ". created may be up to 5 minutes
            // ahead of now: with now 09:56Z, created 10:00Z passes and 10:02Z fails. Lifetime must
            // be positive and at most 180 days.
            if(!DateTime.TryParseExact(m.createdUtc,"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out created)||!DateTime.TryParseExact(m.expiresUtc,"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out expires)||(created>now.ToUniversalTime().AddMinutes(5)||((!allowExpired&&expires<=now.ToUniversalTime())||expires<=created||expires-created>TimeSpan.FromDays(180))))throw new IOException("Срок манифеста истёк или часы не совпадают.");
            Policy.RelativePath(m.entryPoint);
            if(!m.entryPoint.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new IOException("Точка запуска должна быть EXE.");
            if(m.files==null||m.files.Count<1||m.files.Count>30000)throw new IOException("Некорректное число файлов.");
            HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            foreach(ReleaseFile f in m.files){
                if(f==null)throw new IOException("Пустая запись файла.");Policy.RelativePath(f.path);
                // The envelope's own file name is reserved. Duplicates compare case-insensitively,
                // so "A.dll" and "a.dll" collide. The total test subtracts before adding to avoid
                // overflow.
                if(f.path.Equals("release.envelope.json",StringComparison.OrdinalIgnoreCase)||!paths.Add(f.path)||!Policy.HashPattern.IsMatch(f.sha256??"")||f.bytes<0||f.bytes>Policy.MaxFileBytes||total>Policy.MaxReleaseBytes-f.bytes)throw new IOException("Дубликат, хэш или размер файла недопустимы.");
                total+=f.bytes;
            }
            // Each ancestor prefix is looked up in the set: listing both "data" and "data/x.pak"
            // throws.
            foreach(string p in paths){string q=p;while(q.Contains("/")){q=q.Substring(0,q.LastIndexOf('/'));if(paths.Contains(q))throw new IOException("Файл одновременно объявлен каталогом.");}}
            if(!paths.Contains(m.entryPoint))throw new IOException("Точка запуска отсутствует в пакете.");
            // The envelope bytes are copied so later changes by the caller do not alter them; the
            // hash covers the whole envelope, not only the payload.
            return new VerifiedRelease{Manifest=m,EnvelopeBytes=envelopeBytes.ToArray(),EnvelopeHash=Policy.Hash(envelopeBytes)};
        }
    }
}
