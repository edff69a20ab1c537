using System.Security.Principal;

namespace QuareFen.Ipc;

/// <inheritdoc/>
public class UserPipeNameProvider : IUserPipeNameProvider
{
	/// <inheritdoc/>
	public string GetUserPipeName(string pipeName)
	{
		// Prefers the account SID string and falls back to the user name only when no SID is
		// available.
		var userName = WindowsIdentity.GetCurrent().User is SecurityIdentifier user 
			? user.ToString() 
			: Environment.UserName;

		// "Foo" becomes "Foo_" followed by that SID. Processes meet only when both ends run as the
		// same account and both pass through this method.
		return pipeName + "_" + userName;
	}
}

/// <summary>
/// Manages User-Specific pipe names, to prevents IPC being able to interact with different windows user sessions
/// </summary>
public interface IUserPipeNameProvider
{
	/// <summary>
	/// Given a generic pipe name, returns a user-specific pipe name, that only the specific logged in user can connect to,
	/// and will always produce the same result for the same windows user session.
	/// </summary>
	/// <param name="pipeName">Generic pipe name</param>
	/// <returns>A pipe name that is unique for the current windows session</returns>
	string GetUserPipeName(string pipeName);
}
