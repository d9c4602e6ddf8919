namespace BralaNor.RaldaNix.Utilities.Posting
{
	/// <summary>
	/// Where a post goes; each IPoster casts it to the kind of destination it handles, as
	/// HttpPoster does with IHttpPostDestination.
	/// </summary>
	public interface IPostDestination
    {
    }
}
