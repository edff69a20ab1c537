namespace QuareFen.Core.Contracts.Interfaces
{
	/// <summary>
	/// Receives the errors that the pipe servers catch before they listen again.
	/// </summary>
	public interface ILogger
	{
		void LogError(Exception exception);
	}
}
