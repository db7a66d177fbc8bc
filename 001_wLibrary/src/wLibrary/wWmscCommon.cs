namespace wLibrary
{
	/// <summary>
	/// 0 is no type: a null id maps to it, so a switch over the named types takes neither branch.
	/// </summary>
	public enum wWmscSocketType : byte
	{
		Server = 1,
		Client = 2,
	}

	public static class wWmscCommon
	{
		public static wWmscSocketType wmscIdToSocketType(wWmscId id)
		{
			return id?.type ?? 0;
		}
	}
}
