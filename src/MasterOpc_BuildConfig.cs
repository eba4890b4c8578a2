using System;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Build constants of this server. SignKey is the public half of the key that signs this
	/// server's licences, and DriverKey the label a driver must carry to run here.
	/// </summary>
	public static class MasterOpc_BuildConfig
	{
		public static string Server_Name = "Master OPC";

		public static string DaServer_ProgId = "MasterOpc.DA.1";

		public static Guid DriverKey = new Guid("8dd56c64-2221-413f-8492-4a9feeee52e5");

		public static string SignKey = "<RSAKeyValue><Modulus>m2Wud4dGNr19lLs55kOELj3kYHhS2gO2dRR+Qb5F3NsTqmP5+85IOlJfmF21WkJvXkiSYIrtoUwriQyspvZ5kAaNz1QtkXVNoq8P3r5BGuDG6J+OQ1zhENA8V7Q3ckSkVyx1ZwRvVgteAkJ4gO+LSREIi0DMpA9QfKAsuU5v5kmFSd7prtUqoFWfBDNWfM78YwC8VKVyCkONqqoBD+V3cKC9/b06TVhKrU9OSR84Uo+fpodQ5+CvACeogdbarhj2OtPNb8+LJFin2BpXVi7d+sja88TfhOOYS9fnlEgg1WhCY482Pgbj6QiNrdT8293MaQUzC4CX5b1qOKgImoCogw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	}

	/// <summary>
	/// Default periods of the processing timers: the subscription timer, the global timer
	/// (static synchronisation, key check, periodic jobs) and the synchro timer (change ticks,
	/// dynamic synchronisation).
	/// </summary>
	public static class MasterOpc_BuildConfig_Defaults
	{
		public static readonly TimeSpan ProcessingInterval = TimeSpan.FromMilliseconds(100);

		public static readonly TimeSpan ProcessingGlobalInterval = TimeSpan.FromSeconds(1);

		public static readonly TimeSpan ProcessingSynchroInterval = TimeSpan.FromSeconds(1);

		public static readonly bool IsEnableLogging = true;
	}
}
