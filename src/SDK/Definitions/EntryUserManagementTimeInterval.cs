/*
 * Entity data type holding the start and stop time of an interval as strings; the constructor
 * stores them as given, without parsing them or checking their order.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
/// <summary>
/// A time interval given by its start and stop time
/// </summary>
[EntityDataType(Id = "entryUserManagement:TimeInterval")]
public class EntryUserManagementTimeInterval
{
	public EntryUserManagementTimeInterval(string startTime, string stopTime)
	{
		StartTime = startTime;
		StopTime = stopTime;
	}

	[EntityProperty]
	public string StartTime
	{
		get
		{
			return startTime;
		}
		private set
		{
	startTime=value;
		}
	}

	[EntityProperty]
	public string StopTime
	{
		get
		{
			return stopTime;
		}
		private set
		{
	stopTime=value;
		}
	}

	private string startTime;

	private string stopTime;
}
}
