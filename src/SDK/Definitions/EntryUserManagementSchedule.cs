/*
 * Entity data type for a user's access schedule, combining an access type, a weekly access time
 * and a time interval. The constructor sets all three, and the private setters keep them fixed for
 * callers. Each is exposed as an entity property, so a schedule is carried as one structured
 * value.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
/// <summary>
/// The access schedule of a user
/// </summary>
[EntityDataType(Id = "entryUserManagement:Schedule")]
public class EntryUserManagementSchedule
{
	public EntryUserManagementSchedule(EntryUserManagementAccessType accessType, EntryUserManagementWeeklyAccessTime weeklyAccessSchedule, EntryUserManagementTimeInterval timeInterval)
	{
		AccessType = accessType;
		WeeklyAccessSchedule = weeklyAccessSchedule;
		TimeInterval = timeInterval;
	}

	[EntityProperty]
	public EntryUserManagementAccessType AccessType
	{
		get
		{
			return accessType;
		}
		private set
		{
	accessType=value;
		}
	}

	[EntityProperty]
	public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule
	{
		get
		{
			return weeklyAccessSchedule;
		}
		private set
		{
	weeklyAccessSchedule=value;
		}
	}

	[EntityProperty]
	public EntryUserManagementTimeInterval TimeInterval
	{
		get
		{
			return timeInterval;
		}
		private set
		{
	timeInterval=value;
		}
	}

	private EntryUserManagementAccessType accessType;

	private EntryUserManagementWeeklyAccessTime weeklyAccessSchedule;

	private EntryUserManagementTimeInterval timeInterval;
}
}
