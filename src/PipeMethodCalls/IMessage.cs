/*
 * Gives every pipe message the id of the call it belongs to.
 */
namespace PipeMethodCalls;

internal interface IMessage
{
	public long CallId { get; }
}
