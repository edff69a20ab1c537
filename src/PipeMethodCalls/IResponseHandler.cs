/*
 * Takes incoming responses, still serialized, for handling on this side.
 */
namespace PipeMethodCalls;

internal interface IResponseHandler
{
	void HandleResponse(SerializedPipeResponse response);
}
