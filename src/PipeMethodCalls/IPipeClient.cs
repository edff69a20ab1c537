/*
 * Client contract: connect, set a logger, await the remote close, and call remote methods via
 * Invoker.
 */
namespace PipeMethodCalls;

public interface IPipeClient<TRequesting> : IPipeInvokerHost<TRequesting>
	where TRequesting : class
{
	Task ConnectAsync(CancellationToken cancellationToken = default);
	void SetLogger(Action<string> logger);
	Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default);
}
