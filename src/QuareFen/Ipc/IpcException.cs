namespace QuareFen.Ipc
{
	/// <summary>
	/// Thrown by the client base for every failed call, with the original failure as the inner
	/// exception.
	/// </summary>
	public class IpcException : Exception
	{
		public IpcException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
