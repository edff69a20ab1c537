namespace PipeMethodCalls;

/// <summary>
/// Member order sets the numeric values that QuareFen.Ipc.PipeState is cast against.
/// </summary>
public enum PipeState
{
	NotOpened,
	Connected,
	Closed,
	Faulted,
}
