/*
 * Entity data type returned after adding a user, pairing the new user id with an error code. The
 * constructor sets both once, and the private setters keep them read-only to callers while they
 * are exposed as entity properties.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
/// <summary>
/// The result of adding a user
/// </summary>
[EntityDataType(Id = "entryUserManagement:AddUserResult")]
public class EntryUserManagementAddUserResult
{
	public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode)
	{
		UserId = userId;
		ErrorCode = errorCode;
	}

	[EntityProperty]
	public string UserId
	{
		get
		{
			return userId;
		}
		private set
		{
	userId=value;
		}
	}

	/// <seealso cref = "EntryUserManagementErrorCode"/>
	[EntityProperty]
	public EntryUserManagementErrorCode ErrorCode
	{
		get
		{
			return errorCode;
		}
		private set
		{
	errorCode=value;
		}
	}

	private string userId;

	private EntryUserManagementErrorCode errorCode;
}
}
