using System;

namespace WiRNS
{
	/// <summary>
	/// Exception that is thrown by the program
	/// </summary>
	public class WiRNSDBException : System.Exception
	{
		/// <summary>
		/// Carries only a message and adds nothing to Exception.
		/// </summary>
		public WiRNSDBException(string init): base(init) 
		{
		}
	}

	public class WiRNSException : System.Exception
	{
		public WiRNSException(string init): base(init) 
		{
		}
	}
}
