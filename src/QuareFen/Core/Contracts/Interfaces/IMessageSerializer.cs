namespace QuareFen.Core.Contracts.Interfaces
{
	/// <summary>
	/// Marks the serializer that the pipe bases take. It declares no members: the bases cast it to
	/// PipeMethodCalls.IPipeSerializer, so an implementation must implement that too.
	/// </summary>
	public interface IMessageSerializer
	{
	}
}
