/*
 * Exposes the invoker a host uses to call the remote side.
 */
namespace PipeMethodCalls;

public interface IPipeInvokerHost<TRequesting>
	where TRequesting : class
{
	IPipeInvoker<TRequesting> Invoker { get; }
}
