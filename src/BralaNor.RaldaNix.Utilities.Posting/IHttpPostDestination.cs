/*
 * Adds to a post destination the HTTP address, protocol version and credentials that HttpPoster
 * needs.
 */
using System;
using System.Net;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	public interface IHttpPostDestination : IPostDestination
    {
        Uri Address { get; }
        Version ProtocolVersion { get; }
        ICredentials Credentials { get; }
    }
}
