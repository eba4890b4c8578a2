/*
 * Declares a cache that stores arrays of values for a time span and looks values up again by a
 * time span.
 */
using System;
using DarkGray.Opc.Hard;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
  public interface IHistoryDataCache
  {
    void SetValues(DateTime startTime, DateTime endTime, OpcValue[] values);
    OpcHdaValues FindValues(DateTime startTime, DateTime endTime);
  }
}
