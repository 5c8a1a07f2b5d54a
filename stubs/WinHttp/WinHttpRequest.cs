// Stand-in for the Windows COM object WinHttp.WinHttpRequest, which these machines lack.
// It does real HTTP through the framework's HttpWebRequest, with only the members IoTLoad calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WinHttp
{
    public class WinHttpRequest
    {
        private string method;
        private string url;
        private List<KeyValuePair<string, string>> headers;
        private int connectTimeout = 60000;
        private int receiveTimeout = 30000;

        public int Status { get; private set; }
        public string StatusText { get; private set; }
        public string ResponseText { get; private set; }

        /// <summary>
        /// Async is ignored here and Send always blocks until the response arrives, whereas the COM
        /// object returns at once when Async is true.
        /// </summary>
        public void Open(string Method, string Url, bool Async = false)
        {
            method = Method;
            url = Url;
            headers = new List<KeyValuePair<string, string>>();
        }

        public void SetRequestHeader(string Header, string Value)
        {
            headers.Add(new KeyValuePair<string, string>(Header, Value));
        }

        // Milliseconds, as the COM object takes them
        public void SetTimeouts(int ResolveTimeout, int ConnectTimeout, int SendTimeout, int ReceiveTimeout)
        {
            // The COM object applies each of the four timeouts separately, but this stub sums
            // resolve and connect into the request's overall Timeout, and send and receive into
            // ReadWriteTimeout.
            connectTimeout = ResolveTimeout + ConnectTimeout;
            receiveTimeout = SendTimeout + ReceiveTimeout;
        }

        // An HTTP error status comes back in Status; a failed connection throws
        public void Send(object Body = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = null;
            request.Timeout = connectTimeout;
            request.ReadWriteTimeout = receiveTimeout;
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    request.ContentType = header.Value;
                else if (string.Equals(header.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                    request.Accept = header.Value;
                else
                    request.Headers[header.Key] = header.Value;
            }
            if (Body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Body.ToString());
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Status = (int)response.StatusCode;
                StatusText = response.StatusDescription;
                // StreamReader decodes as UTF-8 (or by BOM) and ignores the charset in
                // Content-Type, which the COM object's ResponseText uses.
                ResponseText = reader.ReadToEnd();
            }
        }
    }
}
