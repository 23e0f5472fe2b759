/*
 * Sends blocking HTTP GET and POST requests and returns the response body as a string. It also
 * offers two short-link helpers built on HttpGet and a call that opens a URL through the shell.
 * The HttpWebRequest-based methods raise ServicePointManager.DefaultConnectionLimit to 200 and
 * turn off keep-alive. Any exception raised inside a request method's try block comes back as the
 * exception's message in place of a body. The POST variants differ only in their body, which is
 * empty, form-encoded from a NameValueCollection, or JSON from JsonHelper.ObjectToJson with
 * optional extra headers. Timeouts are given in milliseconds for HttpGet and in seconds for the
 * HttpPost overloads that take one.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

namespace BRIVEVEL.Utility.Library
{
    /// <summary>
    /// HTTP帮助类
    /// </summary>
    public class HttpHelper
    {

        /// <summary>
        /// HTTP的GET请求方式
        /// </summary>
        /// <param name="url">请求的URL地址</param>
        /// <param name="timeOut"> </param>
        /// <returns>返回的请求数据</returns>
        public static String HttpGet(String url, int timeOut = 60000)
        {
            // Sets the process-wide per-host connection limit, which applies to service points
            // created after this call; each HttpWebRequest method here repeats it.
            ServicePointManager.DefaultConnectionLimit = 200;
            // WebRequest.Create runs outside the try, so a malformed URL or an unsupported scheme
            // throws to the caller rather than being returned as a message.
            var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;

            try
            {
                httpWebRequest.KeepAlive = false;
                // The timeout is in milliseconds, so the default of 60000 is one minute.
                httpWebRequest.Timeout = timeOut;

                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";

                // GetResponse throws WebException for error status codes such as 404 or 500. The
                // caller then receives that exception's message, not the server's error body.
                var response = httpWebRequest.GetResponse() as HttpWebResponse;
                // StreamReader detects the encoding from a byte order mark and otherwise reads
                // UTF-8, whatever charset the response declares.
                String responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                httpWebRequest.Abort();
                if (response != null)
                {
                    response.Close();
                }
                return responseString;
            }
            catch (Exception ex)
            {
                httpWebRequest.Abort();
                return ex.Message;
            }
        }

        /// <summary>
        /// HTTP的GET请求方式Web版
        /// </summary>
        /// <param name="url">请求的URL地址</param>
        /// <returns>返回的请求数据</returns>
        public static String HttpWebGet(String url)
        {
            try
            {
                using (var webClient = new WebClient())
                {
                    // The using block disposes the WebClient once the string is returned. A
                    // failure returns the exception message instead.
                    return webClient.DownloadString(url); //必须用此方法,不然会乱码
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// 模拟HTTP的POST请求方式(已过时)
        /// </summary>
        /// <param name="url">请求的URL地址</param>
        /// <param name="data">请求数据</param>
        /// <returns>返回的请求数据</returns>
        public static String HttpWebPost(String url, NameValueCollection data)
        {
            try
            {
                var webClient = new WebClient();
                // A null method makes UploadValues send a POST with the collection form-encoded.
                // The reply bytes are then decoded as UTF-8, whatever charset the server declares.
                byte[] response = webClient.UploadValues(url, null, data);
                return Encoding.UTF8.GetString(response);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// HTTP的POST请求方式
        /// </summary>
        /// <param name="url">请求的URL</param>
        /// <param name="timeout"> </param>
        /// <returns>返回的请求数据</returns>
        public static string HttpPost(string url, int timeout = 120)
        {
            ServicePointManager.DefaultConnectionLimit = 200;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            try
            {
                // The timeout is given in seconds and converted to milliseconds, so the default of
                // 120 becomes 120000.
                httpWebRequest.Timeout = timeout * 1000;
                httpWebRequest.Method = "POST";

                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // No request stream is opened, so the POST goes out with an empty body.
                httpWebRequest.ContentLength = 0;
                httpWebRequest.KeepAlive = false;
                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                String responseString =
                    new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
                httpWebRequest.Abort();
                return responseString;
            }
            catch (Exception ex)
            {
                httpWebRequest.Abort();
                return ex.Message;
            }
        }

        /// <summary>
        /// HTTP的POST请求方式
        /// </summary>
        /// <param name="url">请求的URL</param>
        /// <param name="data">请求数据</param>
        /// <param name="timeout"> </param>
        /// <returns>返回的请求数据</returns>
        public static string HttpPost(string url, NameValueCollection data, int timeout = 30)
        {
            ServicePointManager.DefaultConnectionLimit = 200;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            try
            {
                // The default of 30 seconds becomes 30000 ms.
                httpWebRequest.Timeout = timeout * 1000;

                httpWebRequest.KeepAlive = false;

                string str = "";
                // Builds "key=value&…", escaping each value with Uri.EscapeDataString and sending
                // a null value as empty; keys are not escaped. For example, {a:"x y", b:null}
                // gives "a=x%20y&b=&". A null data throws, and the method returns the exception
                // message.
                foreach (string key in data.AllKeys)
                {
                    str = str + key + "=" + Uri.EscapeDataString(data.Get(key) ?? "") + "&";

                }
                if (!string.IsNullOrEmpty(str))
                {
                    // Removes the trailing "&". An empty collection leaves the body empty, so
                    // ContentLength is 0.
                    str = str.Substring(0, str.Length - 1);
                }
                var bytes = Encoding.UTF8.GetBytes(str);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // ContentLength counts UTF-8 bytes, not characters, so "é" counts as 2. It must be
                // set before GetRequestStream.
                httpWebRequest.ContentLength = bytes.Length;
                // Disposing the stream completes the body before GetResponse sends the request.
                using (var requestStream = httpWebRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                String responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
                httpWebRequest.Abort();
                return responseString;
            }
            catch (Exception e)
            {
                httpWebRequest.Abort();
                return e.Message;
            }
        }

        /// <summary>
        ///  HTTP的POST请求方式
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static String HttpPost(string url, Dictionary<string, object> data)
        {
            ServicePointManager.DefaultConnectionLimit = 200;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            try
            {
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Timeout = 120000;
                // The body is JsonHelper's serialization of the dictionary, and the timeout is
                // fixed at 120000 ms.
                string json = JsonHelper.ObjectToJson(data);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=utf-8";
                httpWebRequest.ContentLength = bytes.Length;

                using (var requestStream = httpWebRequest.GetRequestStream())
                {

                    requestStream.Write(bytes, 0, bytes.Length);
                }

                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                String responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
                httpWebRequest.Abort();
                return responseString;
            }
            catch (Exception ex)
            {
                httpWebRequest.Abort();
                return ex.Message;
            }
        }

        /// <summary>
        /// HTTP的POST请求方式
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <param name="headers"> </param>
        /// <returns></returns>
        public static String HttpPost(string url, Object data, NameValueCollection headers = null)
        {
            // A Dictionary argument binds to the overload above and a NameValueCollection binds to
            // the form overload, so this overload receives other objects and sends them as JSON.
            ServicePointManager.DefaultConnectionLimit = 200;
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

            try
            {
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Timeout = 120000;
                string json = JsonHelper.ObjectToJson(data);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=utf-8";
                httpWebRequest.ContentLength = bytes.Length;

                if (headers != null)
                {
                    // Only the first value of each header name is sent. Headers that
                    // HttpWebRequest reserves, such as Host or Content-Type, make Headers.Add
                    // throw ArgumentException, and the method returns that message. The headers
                    // are added before GetRequestStream, because they cannot be changed once the
                    // request has started.
                    foreach (var key in headers.Keys)
                    {
                        httpWebRequest.Headers.Add((string)key, headers.GetValues((string)key)[0]);
                    }
                }

                using (var requestStream = httpWebRequest.GetRequestStream())
                {

                    requestStream.Write(bytes, 0, bytes.Length);
                }

                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                String responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                if (httpWebResponse != null)
                {
                    httpWebResponse.Close();
                }
                httpWebRequest.Abort();
                return responseString;
            }
            catch (Exception ex)
            {
                httpWebRequest.Abort();
                return ex.Message;
            }
        }

        /// <summary>
        /// 创建短链接
        /// </summary>
        /// <param name="url"></param>
        /// <param name="apikey"></param>
        /// <returns></returns>
        public static string CreateShortUrl(string url, string apikey)
        {
            try
            {
                // Only ':', '/' and '&' are escaped by hand, so other characters in url, such as
                // '?' or '=', enter the query as they are. If HttpGet fails, its error text does
                // not parse as JSON, and a reply without "url" throws; both cases return "".
                string urlString = HttpGet("http://api.ft12.com/api.php?format=json&url=" + url.Replace(":", "%3a").Replace("/", "%2f").Replace("&", "%26") + "&apikey=" + apikey);
                var urlresult =
                    JsonHelper.JsonToObject<Dictionary<string, string>>(urlString);
                return urlresult["url"].ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 创建短链接(新浪)
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string CreateShortUrl2(string url)
        {
            try
            {
                // The whole long URL is escaped with Uri.EscapeDataString. The short link in
                // "dwzurl" is used only when "msg" equals "success", and a missing key or
                // unparsable reply returns "".
                string urlString = HttpGet("https://apis.eps.gs/urldwz.php?api=epsgs&longurl=" + Uri.EscapeDataString(url));
                var urlresult =
                    JsonHelper.JsonToObject<Dictionary<string, string>>(urlString);
                if (urlresult["msg"] == "success")
                { 
                    return urlresult["dwzurl"].ToString();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 打开浏览器访问指定url
        /// </summary>
        /// <param name="url"></param>
        public static void OpenHtmlPageByBrowser(string url)
        {
            try
            {
                // Hands the URL to Process.Start to open in its default handler. Any failure is
                // ignored, so the caller gets no sign of whether it opened.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
            }
        }
    }
}
