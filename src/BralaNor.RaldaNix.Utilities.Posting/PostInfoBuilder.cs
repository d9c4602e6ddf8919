using System;
using System.Xml;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	/// <summary>
    /// Domain factory class for IPostInfo
    /// </summary>
    public class PostInfoBuilder
    {
        private string _strName = null;
        private string _strTag = null;
        private XmlDocument _data = null;

        public PostInfoBuilder() { }

        /// <summary>
        /// The name (e.g., the filename or other string appropriate
        /// for a log to identify the post) for the dispatch
        /// </summary>
        public string Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        /// <summary>
        /// The tag name of the element that contains the document data
        /// </summary>
        public string Tag
        {
            get { return _strTag; }
            set { _strTag = value; }
        }

        /// <summary>
        /// The document to post
        /// </summary>
        public XmlDocument Data
        {
            get { return _data; }
            set { _data = value; }
        }

        /// <summary>
        /// Build the instance of IPostInfo
        /// </summary>
        public IPostInfo MakePostInfo()
        {
            // Name is required because HttpPoster derives saved reply file names from it.
            if (_strName == null || _strName.Length == 0)
                throw new InvalidOperationException("The Name parameter cannot be null or empty");
            if (_strTag == null || _strTag.Length == 0)
                throw new InvalidOperationException("The Tag parameter cannot be null or empty");
            if (_data == null)
                throw new InvalidOperationException("The Data parameter cannot be null");

            // The clone means changes to the builder's Data after this call do not affect the
            // returned post.
            return new PostInfo(_strName, _strTag, (XmlDocument)_data.Clone());
        }

    }
}
