/*
 * Outcomes a post can report; SynchronousRetryPoster retries only TransportError.
 */
namespace BralaNor.RaldaNix.Utilities.Posting
{
	public enum PostStatus
    {
        Success = 0,
        InvalidDestination,
        TransportError,
        UnexpectedServerReturn,
        ServerError
    }
}
