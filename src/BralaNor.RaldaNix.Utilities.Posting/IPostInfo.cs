/*
 * Describes a dispatch: a name, a tag and the XML document that HttpPoster sends.
 */
using System.Xml;

namespace BralaNor.RaldaNix.Utilities.Posting
{
	public interface IPostInfo
    {
        string Name { get; }
        string Tag { get; }
        XmlDocument Data { get; }
    }
}
