using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Velrivia.PilotLauncher;

/// <summary>
/// The launcher's plain HTTP calls beside the signed base: content, game data, the update channel
/// and the shop. No redirects, no proxy, no compression; any failure is the caller's code.
/// </summary>
internal static class LauncherHttp
{
    internal static string Address(string route) { return Policy.Origin + Policy.ApiPrefix + route; }

    /// <summary>
    /// Sends one request under the API prefix. Any status comes back in status; the map is null
    /// unless the reply is 2xx, and then it must be a JSON object.
    /// </summary>
    internal static Dictionary<string, object> Json(string method, string route, string token, object body, string code, out int status)
    {
        HttpWebRequest request = Create(method, Address(route), token);
        request.Accept = "application/json";
        if (body != null)
        {
            byte[] bytes = DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(body));
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = bytes.Length;
            try { using (Stream output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length); }
            catch (WebException) { throw new IOException(code); }
        }
        using (HttpWebResponse response = Open(request, code))
        {
            status = (int)response.StatusCode;
            if (status < 200 || status > 299) return null;
            if (response.ContentLength > 4194304 || !(response.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new IOException(code);
            try
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), DeliveryContract.Utf8))
                {
                    Dictionary<string, object> map = DeliveryContract.Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (map != null) return map;
                }
            }
            catch (Exception) { }
            throw new IOException(code);
        }
    }

    /// <summary>
    /// Writes exactly bytes from address into file, created anew. progress gets the bytes written
    /// so far. A short, long or encoded body fails with code.
    /// </summary>
    internal static void Download(string address, string token, string file, long bytes, string code, Action<long> progress)
    {
        using (HttpWebResponse response = Open(Create("GET", address, token), code))
        {
            if ((int)response.StatusCode != 200 || response.ContentLength != bytes || !String.IsNullOrEmpty(response.ContentEncoding)) throw new IOException(code);
            try
            {
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[65536];
                    long copied = 0;
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (copied > bytes - count) throw new IOException(code);
                        output.Write(buffer, 0, count);
                        copied += count;
                        if (progress != null) progress(copied);
                    }
                    if (copied != bytes) throw new IOException(code);
                }
            }
            catch (WebException) { throw new IOException(code); }
        }
    }

    private static HttpWebRequest Create(string method, string address, string token)
    {
        DeliveryContract.ConfigureNetwork();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
        request.Method = method; request.AllowAutoRedirect = false; request.Proxy = null; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
        request.AutomaticDecompression = DecompressionMethods.None; request.UserAgent = "Velrivia-Windows-Launcher/" + DeliveryContract.Version;
        request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
        if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        return request;
    }

    private static HttpWebResponse Open(HttpWebRequest request, string code)
    {
        HttpWebResponse response;
        // An error status still carries a response; only a missing one means no connection.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException failure) { response = failure.Response as HttpWebResponse; if (response == null) throw new IOException(code); }
        int status = (int)response.StatusCode;
        if ((status >= 300 && status < 400) || response.Headers[HttpResponseHeader.Location] != null) { response.Close(); throw new IOException(code); }
        return response;
    }
}
