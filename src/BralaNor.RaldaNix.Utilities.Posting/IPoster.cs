namespace BralaNor.RaldaNix.Utilities.Posting
{
	/// <summary>
	/// A delivery mechanism for an IPostInfo; implementations can wrap one another, as
	/// SynchronousRetryPoster does.
	/// </summary>
	public interface IPoster
    {
        /// <summary>
        /// Post pPost to pDestination
        /// </summary>
        /// <param name="pDestination">The destination to which to send the post,
        /// possibly containing credentials for use during the post</param>
        /// <param name="pPost">The post described in abstract terms</param>
        /// <param name="pLog">A place to write log output</param>
        /// <returns>The result of the post, including the status and any additional
        /// text information from the server (if any) or the error message (if not)</returns>
        PostResult SendPost(IPostDestination pDestination, IPostInfo pPost, NorraTix.ILogWriter pLog);
    }
}
