using System.Xml;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	/// <summary>
    /// An instance of IPostInfo
    /// </summary>
    public class PostInfo : IPostInfo
    {
        private readonly string _strName;
        private readonly string _strTag;
        private readonly XmlDocument _data;

        /// <summary>
        /// Construct an instance of IPostInfo
        /// </summary>
        /// <param name="pName">The name of the dispatch, such as the
        /// filename of the configuration file containing the data</param>
        /// <param name="pTag">The tag name of the root element in
        /// the data</param>
        /// <param name="pData">The document to send in the dispatch</param>
        public PostInfo(string pName, string pTag, XmlDocument pData)
        {
            // The document is kept by reference; PostInfoBuilder passes in a clone so later
            // builder changes do not reach it.
            _strName = pName;
            _strTag = pTag;
            _data = pData;
        }

        #region IPostInfo Members

        public string Name { get { return _strName; } }

        public string Tag { get { return _strTag; } }

        public XmlDocument Data { get { return _data; } }

        #endregion
    }
}
