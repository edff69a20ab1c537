/*
 * Connection states reported by PipeClientBase; member order must match the library's enum for
 * casting.
 */
namespace QuareFen.Ipc
{
	public enum PipeState
	{
		NotOpened,
		Connected,
		Closed,
		Faulted,
	}
}
