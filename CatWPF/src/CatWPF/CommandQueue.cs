/*
 * Runs port commands one at a time, in the order they were added, on a single background thread.
 * AddItem enqueues under a lock on the queue and signals the event; the worker wakes, or rechecks
 * after at most one second, and drains the queue. Each item's port handles its command outside the
 * lock. Close sets a flag and signals, so the loop ends after its current pass.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using CatWPF.Ports;

namespace CatWPF
{
	public class CommandQueue
	{
		private static CommandQueue _instance = null;
		private static object syncRoot = new object();

		public static CommandQueue Instance
		{
			get
			{
				if (_instance == null)
				{
					// Double-checked lock so that only one instance, and so only one worker
					// thread, is ever created.
					lock (syncRoot)
					{
						if (_instance == null)
						{
							_instance = new CommandQueue();
						}
					}
				}
				return _instance;
			}
		}

		private Queue<CommandQueueItem> _queue = new Queue<CommandQueueItem>();
		private AutoResetEvent _queueARE = new AutoResetEvent(false);
		private bool _isClosing = false;

		private CommandQueue()
		{
			Thread thread = new Thread(ProcessQueue);
			thread.Name = "CommandQueue Process Thread";
			// Background thread, so it does not keep the process alive at exit.
			thread.IsBackground = true;
			thread.Priority = ThreadPriority.Normal;
			thread.Start();
		}

		private void ProcessQueue()
		{
			while (!_isClosing)
			{
				// The one-second timeout lets the loop recheck _isClosing even when no signal
				// comes.
				_queueARE.WaitOne(1000);
				CommandQueueItem item = null;
				while (_queue.Count > 0)
				{
					lock (_queue)
					{
						if (_queue.Count > 0)
							item = _queue.Dequeue();
					}
					if (item != null)
					{
						// Runs outside the lock, so AddItem callers are not blocked while a
						// command executes.
						item.Port.ProcessCommand(item.Command);
					}
				}
			}
		}

		public void AddItem(CommandQueueItem item)
		{
			if (_queue == null)
				return;

			lock (_queue)
			{
				_queue.Enqueue(item);
			}
			if (_queueARE != null)
			{
				_queueARE.Set();
			}
		}

		internal void Close()
		{
			_isClosing = true;
			if (_queueARE != null)
			{
				_queueARE.Set();
			}
		}
	}

	public class CommandQueueItem
	{
		public CommandQueueItem(IPort port, string command)
		{
			this.Port = port;
			this.Command = command;
		}

		public IPort Port { get; set; }
		public string Command { get; set; }
	}
}
