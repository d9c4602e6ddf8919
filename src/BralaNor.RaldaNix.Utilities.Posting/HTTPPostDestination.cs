/*
 * Holds the fixed target of a post: an address, an HTTP protocol version and optional credentials,
 * which HttpPoster reads when it sets up each request. Address and version are readonly, so they
 * cannot change after construction.
 */
using System;
using System.Net;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	public class HttpPostDestination : IHttpPostDestination
    {
        /// <summary>
        /// Defaults to HTTP/1.1 and no credentials by chaining to the three-argument constructor.
        /// </summary>
        public HttpPostDestination(Uri pAddress)
            : this(pAddress, HttpVersion.Version11, null)
        {
        }

        public HttpPostDestination(Uri pAddress, Version pVersion)
            : this(pAddress, pVersion, null)
        {
        }

        private readonly Uri _address = null;
        private readonly Version _version = null;
        private ICredentials _credentials = null;


        /// <summary>
        /// Arguments are stored unchecked; null credentials mean the request is sent without any.
        /// </summary>
        public HttpPostDestination(Uri pAddress, Version pVersion, ICredentials pCredentials)
        {
            _address = pAddress;
            _version = pVersion;
            _credentials = pCredentials;
        }

        #region IHttpPostDestination Members

        public Uri Address
        {
            get { return _address; }
        }

        public Version ProtocolVersion
        {
            get { return _version; }
        }

        public ICredentials Credentials
        {
            get { return _credentials; }
        }

        #endregion
    }
}
