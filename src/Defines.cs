/// <summary>
/// Holds the module name string as one compile-time constant.
/// </summary>
internal struct Defines
	{
	public const string ModuleName = "DVCPRX";
	}
