using System;

namespace WiRNS
{
	/// <summary>
	/// Which of the databases in aPath a connection is for (WiRNSMain.OpenDatabase).
	/// </summary>
	public enum DatabaseType
	{
		DatabaseTypeIVSXfer
	}
}
