namespace ObvaZa
{
	/// <summary>
	/// Firmware the local SSD is prepared for. The names upper-case to "BIOS" and "UEFI", the
	/// firmware type names DiskLib uses.
	/// </summary>
	public enum SsdVhdTransferType
	{
		Bios, Uefi
	}
}
