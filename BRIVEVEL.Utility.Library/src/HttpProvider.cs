/*
 * Starts an HttpListener on one address prefix and begins one asynchronous wait, passing the first
 * request to the caller's callback with the given state.
 */
using System;
using System.Net;

namespace BRIVEVEL.Utility.Library
{
    public class HttpProvider
    {
        public static HttpListener Init(string httpAddress, AsyncCallback callback, object state = null)
        {
            var server = new HttpListener
                {
                    Prefixes =
                        {
                            httpAddress,
                        }
                };
            server.Start();
            // One BeginGetContext call handles one request, so the callback must call
            // EndGetContext and wait again to keep serving.
            server.BeginGetContext(callback, state);
            return server;
        }

        public static void GetHttpOtherRequest(IAsyncResult AsyncResult)
        {
        }
    }
}
