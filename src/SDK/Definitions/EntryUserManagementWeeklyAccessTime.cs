/*
 * Entity data type for the weekly part of a user's access schedule.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
/// <summary>
/// The weekly access time of a user
/// </summary>
[EntityDataType(Id = "entryUserManagement:WeeklyAccessTime")]
public class EntryUserManagementWeeklyAccessTime
{
}
}
