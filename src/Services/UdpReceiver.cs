/*
 * Receives UDP text messages on a port and hands them to a callback from a separate task. One task
 * reads datagrams, decodes them as UTF-8, drops any text equal to one of the last 100 distinct
 * ones, and queues the rest. A second task dequeues and calls onMessage, polling every 3 ms when
 * idle. Stop cancels both through the shared token source.
 */
using System.Net.Sockets;
using System.Text;
using System.Collections.Concurrent;

namespace CoSApp.Services
{
	public class UdpReceiver
	{
		private readonly ConcurrentQueue<string> _queue = new();
		private CancellationTokenSource? _cts;

		private readonly HashSet<string> _recentMessages = new();
		private readonly Queue<string> _order = new();
		private readonly object _recentLock = new();

		private const int MaxRecentMessages = 100;
		private const int MaxQueueSize = 500;

		public void Start(int port, Action<string> onMessage)
		{
			_cts = new CancellationTokenSource();

			// --- 수신 스레드 ---
			_ = Task.Run(async () =>
			{
				using var udp = new UdpClient(port);
				udp.EnableBroadcast = true;

				while (!_cts.IsCancellationRequested)
				{
					try
					{
						var result = await udp.ReceiveAsync(_cts.Token);
						var msg = Encoding.UTF8.GetString(result.Buffer);

						// An identical text that arrives again is dropped even when it was
						// genuinely resent.
						if (!IsDuplicate(msg))
						{
							EnqueueWithLimit(msg);

						}
					}
					catch (OperationCanceledException) { break; }
					catch (Exception ex) { Console.WriteLine(ex); }
				}
			});

			// --- 메시지 처리 스레드 ---
			_ = Task.Run(async () =>
			{
				while (!_cts.IsCancellationRequested)
				{
					if (_queue.TryDequeue(out var msg))
					{
						try
						{
							onMessage(msg);
						}
						catch (Exception ex)
						{
							Console.WriteLine(ex);
						}
					}
					else
					{
						await Task.Delay(3);
					}
				}
			});
		}

		// --- 중복 체크 로직 ---
		private bool IsDuplicate(string msg)
		{
			lock (_recentLock)
			{
				if (_recentMessages.Contains(msg))
					return true;

				_recentMessages.Add(msg);
				_order.Enqueue(msg);

				// size limit
				if (_order.Count > MaxRecentMessages)
				{
					var old = _order.Dequeue();
					_recentMessages.Remove(old);
				}

				return false;
			}
		}

		// --- 무한 큐 방지 로직 ---
		private void EnqueueWithLimit(string msg)
		{
			// Past 500 queued messages, the oldest are discarded so a slow callback cannot grow
			// the queue without bound.
			_queue.Enqueue(msg);

			while (_queue.Count > MaxQueueSize)
			{
				_queue.TryDequeue(out _); // 오래된 메시지 제거
			}
		}

		public void Stop()
		{
			_cts?.Cancel();
		}
	}
}
