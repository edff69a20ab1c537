/*
 * Tells whether a pipe message is a request or a response.
 */
namespace PipeMethodCalls;

internal enum MessageType
{
	Request,
	Response,
}
