/*
 * Parses a raw HTTP request, given as text or bytes, into its method, request target, Host value,
 * known header fields and body bytes. It also builds a response header block from a WebResponse.
 * Both constructors split the request at the first blank line. HTTPHeaderParse then picks out the
 * fields named in HTTPHeaderField, and HTTPRequestParse reads the method and target from the first
 * line.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace FENSAREX.BAXI
{
    /// <summary>
    /// Represents a HTTP header.
    /// </summary>
    class HTTPHeader
    {
        
        /// <summary>
        /// A 4096-byte zeroed buffer that stays as Data whenever no blank-line separator is found
        /// after the first character.
        /// </summary>
        private byte[] m_byteData = new byte[4096];

        public string ReqType {
            get;set;
        }

        public string Request {
            get;set;
        }

        public string Host {
            get;set;
        }

        public byte[] Data {
            get {
                return m_byteData;
            }
            set {
                m_byteData = value;
            }
        }

        /// <summary>
        /// Fields other than Host found by HTTPHeaderParse. Each is keyed by the enum member name
        /// with its underscores kept, e.g. Content_Length.
        /// </summary>
        public WebHeaderCollection reqHeaders = new WebHeaderCollection();

        /// <summary>
        /// Decodes and encodes ASCII. Bytes above 127 decode to '?'.
        /// </summary>
        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

        private HTTPHeader() { }

        // Constructor taking the request type (GET or POST)
        // and if it is a post request, the data.
        public HTTPHeader(string HTTPRequest)
        {
            try {
                int pos;
                string headerStr;
                string requestLine;

                // A request of 1460 characters or more without a blank line is scanned whole for
                // header fields, and Data keeps its default buffer.
                if (HTTPRequest.Length >= 1460 && HTTPRequest.IndexOf("\r\n\r\n") < 0)
                {
                    requestLine = HTTPRequest.Substring(0, HTTPRequest.IndexOf("\r\n"));
                    headerStr = HTTPRequest;
                }
                else
                {
                    pos = HTTPRequest.IndexOf("\r\n\r\n");
                    // Throws when there is no CRLF at all. The catch below passes that on.
                    requestLine = HTTPRequest.Substring(0, HTTPRequest.IndexOf("\r\n"));


                    if (pos > 0)
                    {
                        headerStr = HTTPRequest.Substring(0, pos);
                        // The body is re-encoded from the decoded text, so it holds the ASCII
                        // bytes of every character after the four-character separator.
                        Data = encoding.GetBytes(HTTPRequest.Substring(pos + 4));

                    }
                    else
                    {
                        headerStr = HTTPRequest;

                    }
                }

                // Header fields are parsed before the request line. HTTPRequestParse then sets
                // ReqType and Request.
                HTTPHeaderParse(headerStr);
                HTTPRequestParse(requestLine);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same split on the byte form, without the long-request case. The body is cut from the
        /// original bytes, so its bytes are kept as received rather than passed through ASCII
        /// decoding. Request first holds the whole first line and is then narrowed by
        /// HTTPRequestParse.
        /// </summary>
        public HTTPHeader(Byte[] ByteHTTPRequest)
        {
            string HTTPRequest = encoding.GetString(ByteHTTPRequest);
            try {
                int pos = HTTPRequest.IndexOf("\r\n\r\n");
                Request = HTTPRequest.Substring(0, HTTPRequest.IndexOf("\r\n"));
                string headerStr;

                if (pos > 0)
                {
                    headerStr = HTTPRequest.Substring(0, pos);

                    // ASCII gives one byte per character, so this skips pos + 4 bytes. Example: a
                    // 100-character header skips 104 bytes.
                    Data = ByteHTTPRequest.Skip(encoding.GetBytes(headerStr + "\r\n\r\n").Length).ToArray();
                }
                else
                {
                    headerStr = HTTPRequest;

                }
                HTTPHeaderParse(headerStr);
                HTTPRequestParse(Request);
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// For each HTTPHeaderField member, it looks for a newline, the member name with
        /// underscores turned into hyphens, and ": ". It takes the text up to the next CRLF,
        /// trimmed. Example: Content_Length matches "\nContent-Length: 42\r\n" and stores "42".
        /// Because of the leading newline, a field on the very first line is never found. Only the
        /// first occurrence of each field is read, and the match is case-sensitive.
        /// </summary>
        private void HTTPHeaderParse(string headerText)
        {

            foreach (var v in Enum.GetValues(typeof(HTTPHeaderField))) {

                HTTPHeaderField type = (HTTPHeaderField)v;
                string token = "\n" + type.ToString().Replace('_', '-') + ": ";
                int pos = headerText.IndexOf(token);
                if (pos != -1)
                {
                    string rest = headerText.Substring(pos + token.Length);
                    pos = rest.IndexOf("\r\n");

                    // The Host field fills Host instead of going into reqHeaders.
                    if (type == HTTPHeaderField.Host)
                    {
                        if (pos == -1)
                        {
                            Host = rest.Trim();
                        }
                        else
                        {
                            Host = rest.Substring(0, pos).Trim();

                        }
                    }
                    else
                    {
                        if (pos == -1)
                        {
                            // The last header line has no CRLF after it, because the text was cut
                            // before the blank line, so all the remaining text is taken.
                            reqHeaders.Add(type.ToString(), rest.Trim());
                        }
                        else
                        {
                            reqHeaders.Add(type.ToString(), rest.Substring(0, pos).Trim());

                        }

                    }

                }
            }
            
        }

        /// <summary>
        /// Request becomes the text between the method and "HTTP", including the surrounding
        /// spaces. Example: "GET /pay HTTP/1.1" gives ReqType "GET" and Request " /pay ".
        /// </summary>
        private void HTTPRequestParse(string request)
        {

            // The request type that starts the line sets ReqType and Request. A method name later
            // in the line, as in "GET /POST HTTP/1.1", is part of the path.
            foreach (HTTPReqTypes type in Enum.GetValues(typeof(HTTPReqTypes)))
            {

                string token = type.ToString();

                int pos = request.IndexOf(token);

                if (pos == 0)
                {
                    ReqType = request.Substring(pos, token.Length);
                    Request = request.Substring(token.Length, request.IndexOf("HTTP") - token.Length);

                }
            }
        }



        /// <summary>
        /// Rebuilds a status line, such as "HTTP/1.1 200 OK", and the known header fields from the
        /// response as ASCII bytes. The body is not included. The cast throws for a response that
        /// is not an HttpWebResponse. A Host field is stored in Host instead of being copied out. A
        /// "Connection: close" line and the blank line end the block.
        /// </summary>
        public byte[] HttpResponse(WebResponse response)
        {

            HttpWebResponse httpResponse = (HttpWebResponse)response;
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 " + (int)httpResponse.StatusCode + " " + httpResponse.StatusCode + "\r\n");

            foreach (var v in Enum.GetValues(typeof(HTTPHeaderField))) {
                HTTPHeaderField type = (HTTPHeaderField)v;
                string token = type.ToString().Replace('_', '-') + ": ";
                // Headers.ToString gives CRLF-separated "Name: value" lines. This token has no
                // leading newline, so a field on the first line is found here.
                string responseHeaders = httpResponse.Headers.ToString();
                int pos = responseHeaders.IndexOf(token);
                if (pos != -1)
                {

                    string rest = responseHeaders.Substring(pos + token.Length);
                    pos = rest.IndexOf("\r\n");

                    if (type == HTTPHeaderField.Host)
                    {
                        if (pos == -1)
                        {
                            Host = rest.Trim();
                        }
                        else
                        {
                            Host = rest.Substring(0, pos).Trim();

                        }
                    }
                    else
                    {
                        if (pos == -1)
                        {
                            sb.Append(token + rest.Trim() + "\r\n");
                        }
                        else
                        {
                            sb.Append(token + rest.Substring(0, pos).Trim() + "\r\n");

                        }
                    }

                }
            }
            sb.Append("Connection: close");
            sb.Append("\r\n\r\n");
            return encoding.GetBytes(sb.ToString());
        }

    }

}
