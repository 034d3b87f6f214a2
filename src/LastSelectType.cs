namespace PalroSelector
{
	/// <summary>
	/// Which field of a robot the value given to SetDefaultPalro names, in the order of the list's
	/// columns.
	/// </summary>
	public enum LastSelectType
	{
		PalroName,
		HostName,
		IpAddress,
		SerialNo
	}
}
