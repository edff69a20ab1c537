/*
 * Sends calls on the remote TRequesting object, given as expression trees over that interface. The
 * four overloads cover methods that return nothing, a Task, a Task of a result, or a plain result.
 */
using System.Linq.Expressions;

namespace PipeMethodCalls;

public interface IPipeInvoker<TRequesting>
	where TRequesting : class
{
	Task InvokeAsync(
		Expression<Action<TRequesting>> expression,
		CancellationToken cancellationToken = default);

	Task InvokeAsync(
		Expression<Func<TRequesting, Task>> expression,
		CancellationToken cancellationToken = default);

	Task<TResult> InvokeAsync<TResult>(
		Expression<Func<TRequesting, Task<TResult>>> expression,
		CancellationToken cancellationToken = default);

	Task<TResult> InvokeAsync<TResult>(
		Expression<Func<TRequesting, TResult>> expression,
		CancellationToken cancellationToken = default);
}
