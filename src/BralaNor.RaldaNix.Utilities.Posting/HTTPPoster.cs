/*
 * Posts an XML document over HTTP and turns the server's reply into a PostResult. SendPost checks
 * its arguments, builds a request to the destination's address and writes the document as indented
 * UTF-8 XML. It then reads at most MaximumResponseDataLength bytes of the reply and saves them to
 * ResponseSaveDirectory if one is set, before any checks on the reply. The reply must then have
 * content type application/xml and parse to a document whose /FormPostResponse/Status text equals
 * SUCCESS, ignoring case. WebExceptions become TransportError results, while other exceptions
 * reach the caller.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	public class HttpPoster : IPoster
    {
        /// <summary>
        /// Sets both the size of the read buffer and the number of reply bytes kept; longer replies
        /// are truncated, not rejected.
        /// </summary>
        private int _iMaximumResponseDataLength = 100000;
        /// <summary>
        /// Null means replies are not written to disk.
        /// </summary>
        private DirectoryInfo _responseSaveDirectory = null;

        /// <summary>
        /// Built on first use from BralaNor|HttpPoster/ followed by the assembly version, then
        /// reused by later requests.
        /// </summary>
        private string _strUserAgentString = null;

        public HttpPoster() { }

        public int MaximumResponseDataLength
        {
            get { return _iMaximumResponseDataLength; }
            set
            {
                // A zero limit would read nothing, and a negative one could not size the buffer in
                // ReadResponse, so both are rejected.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("MaximumResponseDataLength", "Max length must be greater than zero");
                _iMaximumResponseDataLength = value;
            }
        }

        /// <summary>
        /// The directory need not exist; SaveResponseData checks it again before every save and
        /// skips saving when it is missing.
        /// </summary>
        public DirectoryInfo ResponseSaveDirectory
        {
            get { return _responseSaveDirectory; }
            set
            { _responseSaveDirectory = value; }
        }

        private string UserAgentString
        {
            get
            {
                if (_strUserAgentString == null)
                    _strUserAgentString = "BralaNor|HttpPoster/" +
                        this.GetType().Assembly.GetName().Version.ToString();
                return _strUserAgentString;
            }
        }

        public PostResult SendPost(IPostDestination pDestination, IPostInfo pDispatch, NorraTix.ILogWriter pLog)
        {
            // Check arguments
            if (pDestination == null)
                throw new ArgumentNullException("pDestinationInfo", "Destination info cannot be null");
            if (pDispatch == null)
                throw new ArgumentNullException("pDispatch", "Dispatch cannot be null");
            if (pLog == null)
                throw new ArgumentNullException("pLog", "Log cannot be null");

            // Check that the destination is a recognized type
            IHttpPostDestination pHttpDest = pDestination as IHttpPostDestination;
            if (pHttpDest == null)
                return new PostResult(PostStatus.InvalidDestination, "Destination must implement IHttpPostDestination");

            // Declared outside the try so the finally block can close it on every exit, including
            // the early returns after the reply was read.
            HttpWebResponse pResponse = null;
            try
            {
                // Record the destination
                pLog.Log(String.Format("Destination URI is {0}", pHttpDest.Address), NorraTix.LogLevel.Info);

                // Create request
                HttpWebRequest pRequest = WebRequest.Create(pHttpDest.Address) as HttpWebRequest;
                // WebRequest.Create makes a different request type for other schemes, such as ftp
                // or file, so the cast yields null and the post is reported as InvalidDestination.
                if (pRequest == null)
                    return new PostResult(PostStatus.InvalidDestination, "The address is not an http URI");

                // Send request data
                SendXmlData(pRequest, pHttpDest, pDispatch.Data, pLog);

                // Get response
                pResponse = (HttpWebResponse)pRequest.GetResponse();

                // Save and read response
                byte[] responseData = ReadResponse(pResponse, pLog);
                // The base name is the local date as yyyyMMdd, an underscore and the dispatch name
                // without its extension. For example, orders.xml gives <date>_orders, and
                // SaveResponseData then appends _0, _1 and so on.
                string strBaseFileName = String.Format("{0:yyyyMMdd}_{1}",
                    DateTime.Today, Path.GetFileNameWithoutExtension(pDispatch.Name));
                // Save failures are logged inside and do not change the result of the post.
                SaveResponseData(responseData, strBaseFileName, pLog);

                // Check that the server returned an expected content-type
                if (!CheckResponseContentType(pResponse, pLog))
                    return new PostResult(PostStatus.UnexpectedServerReturn, "The server did not send Content-Type application/xml");

                // Parse the response data as XML
                XmlDocument pResponseData = LoadResponseXml(responseData, pLog);
                // LoadResponseXml returns null instead of throwing on malformed XML, so this
                // branch covers every body that does not parse.
                if (pResponseData == null)
                    return new PostResult(PostStatus.UnexpectedServerReturn, "The remote server did not return valid XML");

                // Look for an element /FormPostResponse/Status
                XmlNode pStatusNode = pResponseData.SelectSingleNode("/FormPostResponse/Status/text()");
                // The text of the first matching Status is trimmed, so ' success ' passes the
                // upper-cased comparison below. Any other text, such as REJECTED, is returned as
                // is in the Info of a ServerError.
                string strStatus = (pStatusNode != null) ? pStatusNode.Value.Trim() : null;
                // A missing element and whitespace-only text are treated alike.
                if (strStatus == null || strStatus.Length == 0)
                    return new PostResult(PostStatus.UnexpectedServerReturn, "The /FormPostResponse/Status element is missing or empty");

                // Check the status
                if (strStatus.ToUpper() == "SUCCESS")
                    return new PostResult(PostStatus.Success, "Success");
                else
                    return new PostResult(PostStatus.ServerError, strStatus);
            }
            catch (WebException pEx)
            {
                // GetResponse also throws here for HTTP error statuses such as 500. Those are
                // therefore reported as TransportError, which SynchronousRetryPoster retries.
                pLog.Log(String.Format("Caught WebException Status={0}", pEx.Status), NorraTix.LogLevel.Warn, pEx);
                // An HTTP error status carries its reply here; closing it frees the connection.
                if (pEx.Response != null) pEx.Response.Close();
                // Only the exception's Message goes back to the caller; the full exception goes to
                // the log.
                return new PostResult(PostStatus.TransportError, pEx.Message);
            }
            finally
            {
                // Runs after every return in the try block, so the reply is closed even when its
                // content type or XML is rejected.
                if (pResponse != null) pResponse.Close();
            }
        }

        /// <summary>
        /// Returns bytes rather than a string so that their count can serve as the request's
        /// ContentLength.
        /// </summary>
        private byte[] GetXmlContent(XmlDocument pDoc, Encoding pEncoding)
        {
            using (MemoryStream pStream = new MemoryStream())
            {
                // The encoding given here sets the encoding attribute in the XML declaration and
                // the bytes written, so it has to match the charset sent in ContentType. The
                // document's own declaration is skipped, as the writer has written one.
                XmlTextWriter pWriter = new XmlTextWriter(pStream, pEncoding);
                pWriter.Formatting = Formatting.Indented;
                pWriter.WriteStartDocument();
                foreach (XmlNode pNode in pDoc.ChildNodes)
                    if (pNode.NodeType != XmlNodeType.XmlDeclaration)
                        pNode.WriteTo(pWriter);
                pWriter.WriteEndDocument();
                // Flush pushes the writer's buffered output into the stream before ToArray copies
                // it.
                pWriter.Flush();

                // ToArray copies only the bytes written, not the stream's spare capacity.
                return pStream.ToArray();
            }
        }

        /// <summary>
        /// The method, headers and length must all be set before GetRequestStream, because the
        /// request is committed when its stream is opened.
        /// </summary>
        private void SendXmlData(HttpWebRequest pRequest, IHttpPostDestination pDest, XmlDocument pData, NorraTix.ILogWriter pLog)
        {
            // Get the data for the document to send
            byte[] requestData = GetXmlContent(pData, System.Text.Encoding.UTF8);

            pLog.Log(String.Format("Sending request containing {0} bytes", requestData.Length),
                NorraTix.LogLevel.Info);

            // Set up the request
            pRequest.Method = "POST";
            pRequest.UserAgent = UserAgentString;
            // HttpWebRequest accepts only versions 1.0 and 1.1 here; any other value throws an
            // ArgumentException, which SendPost does not catch.
            pRequest.ProtocolVersion = pDest.ProtocolVersion;
            pRequest.Credentials = pDest.Credentials;
            // A fixed ContentLength means the body written below must be exactly this many bytes.
            pRequest.ContentLength = requestData.Length;
            pRequest.ContentType = "application/xml; charset=utf-8";

            // Write the request data
            using (Stream requestDataStream = pRequest.GetRequestStream())
            {
                requestDataStream.Write(requestData, 0, requestData.Length);
                requestDataStream.Flush();
                requestDataStream.Close();
            }
        }

        /// <summary>
        /// Read may return fewer bytes than asked for, so the loop keeps reading until the stream
        /// ends or the limit is reached.
        /// </summary>
        private byte[] ReadResponse(HttpWebResponse pResponse, NorraTix.ILogWriter pLog)
        {
            pLog.Log("Reading response", NorraTix.LogLevel.Info);
            using (Stream responseDataStream = pResponse.GetResponseStream())
            {
                // Read the data
                byte[] buffer = new byte[MaximumResponseDataLength];
                int iTotalBytesRead = 0;
                int iBytesRead;
                // Each Read asks only for the space left, so the offset never passes the buffer:
                // with a limit of 100000 and 60000 bytes already read, the next call asks for at
                // most 40000.
                while (iTotalBytesRead < MaximumResponseDataLength &&
                    (iBytesRead = responseDataStream.Read(buffer, iTotalBytesRead, MaximumResponseDataLength - iTotalBytesRead)) > 0)
                    iTotalBytesRead += iBytesRead;
                pLog.Log(String.Format("Received {0} bytes from the remote server", iTotalBytesRead),
                    NorraTix.LogLevel.Info);
                // A reply of exactly the limit also triggers this warning, because the loop stops
                // before it could see whether more data followed.
                if (iTotalBytesRead == MaximumResponseDataLength)
                    pLog.Log(String.Format("The response may be truncated [MaximumResponseDataLength={0}]",
                        MaximumResponseDataLength), NorraTix.LogLevel.Warn);

                // Copy the data into an array of the appropriate size and return it
                byte[] responseData = new byte[iTotalBytesRead];
                // Copying into an array sized to the bytes read keeps the unused tail of the
                // buffer out of saving and parsing.
                Array.Copy(buffer, responseData, iTotalBytesRead);
                return responseData;
            }
        }

        /// <summary>
        /// Accepts application/xml with optional parameters, such as application/xml;
        /// charset=utf-8, in any case. Types such as text/xml, or a bare trailing semicolon, return
        /// false.
        /// </summary>
        private bool CheckResponseContentType(HttpWebResponse pResponse, NorraTix.ILogWriter pLog)
        {
            // Check that the content type is right
            pLog.Log(String.Format("Response content-type is {0}", pResponse.ContentType),
                NorraTix.LogLevel.Info);
            return Regex.IsMatch(pResponse.ContentType, @"^application/xml(;.+)?$", RegexOptions.IgnoreCase);
        }

        private XmlDocument LoadResponseXml(byte[] pResponseData, NorraTix.ILogWriter pLog)
        {
            XmlDocument pResponse = null;
            try
            {
                pResponse = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities that the
                // reply refers to.
                pResponse.XmlResolver = null;
                using (MemoryStream pInput = new MemoryStream(pResponseData, false))
                {
                    pResponse.Load(pInput);
                }
            }
            catch (XmlException pEx)
            {
                pLog.Log("Caught XmlException trying to parse result from the server", NorraTix.LogLevel.Warn, pEx);
                // An empty reply also lands here, because a document without a root element throws
                // XmlException.
                pResponse = null;
            }
            return pResponse;
        }

        /// <summary>
        /// Writes the reply to the first free name in the directory. An IOException is logged
        /// rather than thrown.
        /// </summary>
        private void SaveResponseData(
            byte[] pResponseData, string pBaseFileName, NorraTix.ILogWriter pLog)
        {
            // Is the save directory not configured?
            if (_responseSaveDirectory == null)
            {   // not configured means don't save
                pLog.Log("Not saving response data because ResponseSaveDirectory is null", NorraTix.LogLevel.Info);
                return;
            }

            // Refresh the directory
            _responseSaveDirectory.Refresh();

            // Check that the directory exists
            if (!_responseSaveDirectory.Exists)
            {   // doesn't exist means don't save
                // Exists is accurate here because Refresh just above cleared the state that
                // DirectoryInfo caches, so a directory created or removed since an earlier post is
                // noticed.
                pLog.Log("Not saving response data because ResponseSaveDirectory does not exist",
                    NorraTix.LogLevel.Info);
                return;
            }

            // Find a unique file name to which to write
            int n = 0;
            string strFilePath = Path.Combine(_responseSaveDirectory.FullName,
                String.Format("{0}_{1}", pBaseFileName, n));
            // Counts up from 0: if _0 and _1 already exist, the reply goes to _2.
            while (File.Exists(strFilePath))
                strFilePath = Path.Combine(_responseSaveDirectory.FullName,
                    String.Format("{0}_{1}", pBaseFileName, ++n));

            pLog.Log(String.Format("Saving response data to {0}", strFilePath), NorraTix.LogLevel.Info);
            try
            {
                // CreateNew throws an IOException rather than overwrite a file that appeared after
                // the check above; that exception is logged below.
                using (FileStream pOutFile = new FileStream(strFilePath, FileMode.CreateNew, FileAccess.Write))
                {
                    pOutFile.Write(pResponseData, 0, pResponseData.Length);
                    pOutFile.Flush();
                    pOutFile.Close();
                }
            }
            catch (IOException pEx)
            {
                // Logged at Error and swallowed, so a failed save leaves the post's result
                // unchanged.
                pLog.Log("IOException saving response data. The data may not be saved.",
                    NorraTix.LogLevel.Error, pEx);
            }
        }

    }
}
