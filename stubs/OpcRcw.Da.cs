// Stand-in for the OPC DA COM interop result codes (OpcRcw.Da).
namespace OpcRcw.Da
{
	public static class ResultID
	{
		public const int E_FAIL = unchecked((int)0x80004005);
	}
}
