namespace ObvaZa
{
	/// <summary>
	/// Kind of a manager account (Manager.type): a company, or a store owner who only monitors.
	/// </summary>
	public enum ManagerType
	{
		None, Monitor
	}
}
