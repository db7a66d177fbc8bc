namespace ObvaZa
{
	/// <summary>
	/// How a client reaches its disks: through the SYRAVAN disk driver, or as an iSCSI target that
	/// iPXE describes to Windows (sanboot without --no-describe).
	/// </summary>
	public enum ConnectionType
	{
		Syravan, iSCSI
	}
}
