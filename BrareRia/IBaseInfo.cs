namespace BrareRia
{
	/// <summary>
	/// Base information with validity state.
	/// </summary>
	public interface IBaseInfo
	{
		/// <summary>
		/// True if object is valid.
		/// </summary>
		bool Valid { get; }
		/// <summary>
		/// Error description.
		/// </summary>
		string Error { get; }
	}
}
