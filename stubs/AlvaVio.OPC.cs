// Stand-in for the AlvaVio.OPC value library: the OPC value, its quality and the OPC ids
// that the driver API and the processing core pass around.
using System;

namespace AlvaVio.OPC
{
	public enum OpcQuality
	{
		Bad = 0x00,
		BadNotConnected = 0x08,
		BadOutOfService = 0x1C,
		Good = 0xC0,
	}

	/// <summary>A value with its quality and time stamp (UTC).</summary>
	public class OpcValue
	{
		public OpcValue(OpcQuality quality)
		{
			Quality = quality;
			Time = DateTime.UtcNow;
		}

		public OpcValue(object value, OpcQuality quality, DateTime time)
		{
			Value = value;
			Quality = quality;
			Time = time;
		}

		public object Value;
		public OpcQuality Quality;
		public DateTime Time;
	}

	/// <summary>OPC DA item property ids.</summary>
	public enum OpcProps
	{
		OPC_PROPERTY_NATIVE_DATA_TYPE = 1,
		OPC_PROPERTY_EU_INFO = 8,
		OPC_PROPERTY_ENGINEERING_UNITS = 100,
		OPC_PROPERTY_DESCRIPTION = 101,
		OPC_PROPERTY_HIGH_EU = 102,
		OPC_PROPERTY_LOW_EU = 103,
		OPC_PROPERTY_HIGH_IR = 104,
		OPC_PROPERTY_LOW_IR = 105,
		OPC_PROPERTY_RESOLUTION = 5008,
	}

	public static class ResultHlp
	{
		public const int S_OK = 0;
		public const int E_NOTIMPL = unchecked((int)0x80004001);
		public const int E_ABORT = unchecked((int)0x80004004);
		public const int E_FAIL = unchecked((int)0x80004005);
	}
}

namespace Alvavio.Opc
{
	/// <summary>HDA aggregates.</summary>
	public enum Aggregate
	{
		Average = 3,
		Minimum = 8,
		Maximum = 10,
	}
}
