/*
 * Wraps another IPoster and repeats a post on the calling thread while it fails with
 * TransportError. It makes at most MaxSendAttempts calls in total and sleeps RetryDelay between
 * them. Any other status ends the loop at once, and the last result is returned, whatever its
 * status.
 */
using System;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	public class SynchronousRetryPoster : IPoster
    {
        private IPoster _underlyingPoster;
        private TimeSpan _retryDelay;
        private int _iMaxSendAttempts;

        /// <summary>
        /// Wraps pUnderlyingPoster; the attempts and the delay go through their properties, so
        /// their checks apply.
        /// </summary>
        public SynchronousRetryPoster(IPoster pUnderlyingPoster, int pMaxSendAttempts, TimeSpan pRetryDelay)
        {
            _underlyingPoster = pUnderlyingPoster;
            MaxSendAttempts = pMaxSendAttempts;
            RetryDelay = pRetryDelay;
        }

        public TimeSpan RetryDelay
        {
            get { return _retryDelay; }
            set 
            {
                // Zero is allowed, and then retries follow immediately.
                if (value < TimeSpan.Zero)
                    throw new InvalidOperationException("Cannot set a negative RetryDelay");
                _retryDelay = value; 
            }
        }

        public int MaxSendAttempts
        {
            get { return _iMaxSendAttempts; }
            set
            {
                // A value of 1 means a single call with no retries; 3 allows the first call plus
                // two retries.
                if (value < 1)
                    throw new InvalidOperationException("Cannot set MaxSendAttempts less than 1");
                _iMaxSendAttempts = value;
            }
        }

        public PostResult SendPost(IPostDestination pDestination, IPostInfo pPost, NorraTix.ILogWriter pLog)
        {
            int iSendAttempts = 1;  // attempt 1 is the attempt on this call
            PostResult pResult = this._underlyingPoster.SendPost(pDestination, pPost, pLog);
            // With MaxSendAttempts at 3, two transport errors and then a success, calls 1 and 2
            // fail, the poster sleeps twice, and call 3's success is returned. A third transport
            // error would be returned just the same.
            while (iSendAttempts < this.MaxSendAttempts && ShouldRetryAfterResult(pResult))
            {   // not success and we had more attempts, so retry
                // Blocks the caller's thread for the whole delay before each retry.
                System.Threading.Thread.Sleep(this.RetryDelay);
                ++iSendAttempts;
                pResult = this._underlyingPoster.SendPost(pDestination, pPost, pLog);
            }

            return pResult;
        }

        private bool ShouldRetryAfterResult(PostResult pResult)
        {
            return (pResult.Status == PostStatus.TransportError);
        }

    }
}
