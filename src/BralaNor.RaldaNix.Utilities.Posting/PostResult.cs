/*
 * Immutable outcome of one post: a status plus Info text, which holds the server's status string
 * or an error message.
 */
namespace BralaNor.RaldaNix.Utilities.Posting
{
	public class PostResult
    {
        private readonly PostStatus _status;
        private readonly string _strInfo;

        public PostResult(PostStatus pStatus, string pInfo)
        {
            _status = pStatus;
            _strInfo = pInfo;
        }

        public PostStatus Status { get { return _status; } }
        public string Info { get { return _strInfo; } }
    }
}
