// Stand-in for the OPC server toolkit's client connections and HDA side (DarkGray.Opc,
// DarkGray.Opc.Hard, DarkGray.Opc.HDA): the HDA contracts and value types.
using System;
using System.Collections;
using System.IO;
using AlvaVio.OPC;

namespace DarkGray.Opc
{
	/// <summary>One DA client connection of the toolkit.</summary>
	public class OpcServer
	{
		public OpcServer(string clientName)
		{
			ClientName = clientName;
		}

		public string ClientName { get; }

		public void Dump(string folder)
		{
			File.AppendAllText(Path.Combine(folder, "OpcServer.txt"), "Da-клиент: " + ClientName + Environment.NewLine);
		}
	}

	/// <summary>Settings of the configurator window.</summary>
	public interface IGuiPersistance
	{
	}
}

namespace DarkGray.Opc.Hard
{
	/// <summary>The HDA side of the processing core, as the toolkit calls it.</summary>
	public interface IHdaProcessing
	{
		IHdaProcessingItem RegisterItem(IHdaClientItem client);
		IHdaRegisteredAggregates RegisterAggregates(IHdaClientItem client);
	}

	public interface IHdaProcessingItem
	{
		bool IsReadable { get; }
		void ReadRaw(DateTime startTime, DateTime endTime, bool bounds, int maxValues, IHdaReading reading);
		void ReadAtTime(DateTime timeStamp, IHdaReading reading);
		void ReadModified(DateTime startTime, DateTime endTime, int maxValues, IHdaReading reading);
		void ReadAttribute(DateTime startTime, DateTime endTime, int attributeId, IHdaAttributeReading reading);
		/// <summary>Returns the cookie for Unadvise.</summary>
		object AdviseRaw(DateTime startTime, TimeSpan updateInterval, IHdaReading reading);
		void Unadvise(object advise);
		void Unregister();
	}

	/// <summary>A client's HDA item.</summary>
	public interface IHdaClientItem
	{
		string Id { get; }
	}

	/// <summary>The items of an HDA item's aggregates, by aggregate id; null when unknown.</summary>
	public interface IHdaRegisteredAggregates
	{
		IHdaProcessingItem this[int aggregate] { get; }
	}

	public interface IHdaReading
	{
		/// <summary>result is an HRESULT; values are null on an error.</summary>
		void OnRead(OpcHdaValues values, int result);
	}

	public interface IHdaAttributeReading
	{
		void OnReadAttribute(OpcHdaAttribute attribute);
	}

	/// <summary>HDA values as parallel arrays.</summary>
	public class OpcHdaValues
	{
		public object[] Values = new object[0];
		public OpcQuality[] Qualities = new OpcQuality[0];
		public DateTime[] TimeStamps = new DateTime[0];
	}

	/// <summary>One attribute: parallel arrays, null when the attribute is absent.</summary>
	public class OpcHdaAttribute
	{
		public int Client;
		public int Id;
		public object[] Values;
		public DateTime[] TimeStamps;
	}

	public static class OpcHdaValuesHlp
	{
		public static OpcHdaValues OpcValuesToHdaValues(IEnumerable values)
		{
			var list = new ArrayList();
			foreach (OpcValue value in values)
				list.Add(value);

			var result = new OpcHdaValues
			{
				Values = new object[list.Count],
				Qualities = new OpcQuality[list.Count],
				TimeStamps = new DateTime[list.Count],
			};
			for (int i = 0; i < list.Count; i++)
			{
				var value = (OpcValue)list[i];
				result.Values[i] = value.Value;
				result.Qualities[i] = value.Quality;
				result.TimeStamps[i] = value.Time;
			}
			return result;
		}
	}
}

namespace DarkGray.Opc.HDA
{
	/// <summary>HDA attribute ids; those outside this list are read as OPC DA property ids.</summary>
	public enum OpcHdaAttributeId
	{
		DataType = 1,
		ItemDescription = 2,
		EngineeringUnits = 3,
		OPCHDA_ENG_UNITS = 3,
		HighEUInfo = 0x4001,
		LowEUInfo = 0x4002,
		HighIR = 0x4003,
		LowIR = 0x4004,
		EUInfo = 0x4005,
		Resolution = 0x4006,
		DataTypeTransport = 0x4007,
		DataTypeDescriptionFlag = 0x4008,
	}
}
