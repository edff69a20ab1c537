/*
 * Wraps a PipeClient for subclasses that expose typed calls on a remote TRequesting object.
 * ConnectAsync creates the client lazily, once, and discards it again if connecting throws, so a
 * later call can retry. The protected InvokeAsync overloads require a created client and rewrap
 * every failure as IpcException. PipeState reads the wrapped client's state, or NotOpened before
 * any client exists.
 */
using QuareFen.Core.Contracts.Interfaces;
using PipeMethodCalls;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.Ipc
{
	public abstract class PipeClientBase<TRequesting> : IDisposable
		where TRequesting : class 
	{
		private readonly string pipeName;
		private readonly IMessageSerializer serializer;
		private readonly int connectTimeout;
		private const int ConnectTimeoutMiliseconds = 100;
		private PipeClient<TRequesting>? pipeClient;

		public PipeClientBase(string pipeName, IMessageSerializer serializer,
							  int connectTimeout = ConnectTimeoutMiliseconds)
		{
			this.pipeName = pipeName;
			this.serializer = serializer;
			this.connectTimeout = connectTimeout;
		}

		public PipeState PipeState
		{
			get 
			{
				if (pipeClient == null)
				{
					return PipeState.NotOpened;
				}
				// The cast maps by numeric value, so both PipeState enums must keep the same
				// member order.
				return (PipeState)pipeClient.State;
			}
		}

		public async Task ConnectAsync(CancellationToken cancellationToken = default)
		{
			CheckDisposed();

			// If already connected, ignore connection request
			if (pipeClient != null)
				return;

			// Connect to pipe server
			// If connection fails, handle exception here so we know where that came from
			try
			{
				// The serializer must also implement IPipeSerializer; if it does not, the cast
				// throws before assignment, so pipeClient stays null and the catch just rethrows.
				pipeClient = new(
					serializer: (IPipeSerializer)serializer,
					pipeName: pipeName);

				await pipeClient.ConnectAsync(connectTimeout, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception)
			{
				// Discards a client that was created but failed to connect, so the null check
				// above lets the next ConnectAsync try again.
				pipeClient?.Dispose();
				pipeClient = null;

				throw;
			}
		}

		protected async Task InvokeAsync(Expression<Action<TRequesting>> expression,
										 CancellationToken cancellationToken = default)
		{
			// Disposal is checked first, so a disposed client throws ObjectDisposedException even
			// if it never connected; only the presence of pipeClient is checked, not PipeState.
			CheckDisposed();
			CheckConnected();

			try
			{
				await pipeClient!.InvokeAsync(expression, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// Every failure, including cancellation, reaches the caller as IpcException with
				// the original kept as the inner exception.
				throw new IpcException(ex.Message, ex);
			}
		}

		protected async Task InvokeAsync(Expression<Func<TRequesting, Task>> expression, 
										 CancellationToken cancellationToken = default)
		{
			CheckDisposed();
			CheckConnected();

			try
			{
				await pipeClient!.InvokeAsync(expression, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				throw new IpcException(ex.Message, ex);
			}
		}

		protected async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, TResult>> expression,
														   CancellationToken cancellationToken = default)
		{
			CheckDisposed();
			CheckConnected();

			try
			{
				return await pipeClient!.InvokeAsync(expression, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				throw new IpcException(ex.Message, ex);
			}
		}

		protected async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, Task<TResult>>> expression,
														   CancellationToken cancellationToken = default)
		{
			CheckDisposed();
			CheckConnected();

			try
			{
				return await pipeClient!.InvokeAsync(expression, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				throw new IpcException(ex.Message, ex);
			}
		}

		private void CheckConnected()
		{
			if (pipeClient == null)
			{
				throw new InvalidOperationException("You need to connect, before invoking methods on the client");
			}
		}

		private void CheckDisposed()
		{
			if (disposedValue == true)
				throw new ObjectDisposedException("Client is disposed!");
		}

		#region IDisposable support
		private bool disposedValue = false;

		/// <summary>
		/// Runs its body only once; pipeClient is disposed but not cleared, so PipeState still
		/// reads the wrapped client's state afterwards.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					pipeClient?.Dispose();
				}

				disposedValue = true;
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			// Do not change this code. Put cleanup code in Dispose(bool disposing) above.
			Dispose(true);
		}
		#endregion
	}
}
