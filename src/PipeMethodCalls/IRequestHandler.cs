/*
 * Takes incoming requests, still serialized, for handling on this side.
 */
namespace PipeMethodCalls;

internal interface IRequestHandler
{
	void HandleRequest(SerializedPipeRequest request);
}
