/*
 * Feeds events to the isy object on one background thread. Add appends each event and signals the
 * loop. The loop hands the event at index 0 to ProcessEvent, removes it, and raises
 * EVENT_QUEUE_EMPTY once the queue is drained. Flush sets a flag that makes the loop discard
 * events without processing them, then waits until the queue is empty.
 */
using System;
using System.Threading;
using System.Collections;
using ISYCommon;

namespace ISYCommon
{
	internal class EventQueue
	{
		private isy the_isy;
		private ArrayList queue;
		private bool running;
		private bool flushing;
		private Thread q_thread;

		/// <summary>
		/// Each queue has its own signal, so an Add wakes this queue's loop and no other.
		/// </summary>
		private EventWaitHandle wait_on_notice = new AutoResetEvent(false);

		uint DEBUG1 = isy_logger.IL_EVNT | isy_logger.IL_DEBUG1;

		internal EventQueue(isy i)
		{
			the_isy = i;
			running = true;
			flushing = false;
			queue = new ArrayList();
			q_thread = new Thread(new ThreadStart(this.QueueLoop));
			q_thread.IsBackground = true;
			q_thread.Start();
		}

		internal void Add(object sender, isyEventArgs evnt)
		{
			lock (queue.SyncRoot)
			{
				queue.Add(evnt);
			}
			isy_logger.WriteEntry(DEBUG1, "Event added to queue. Queue size = " + queue.Count);
			the_isy.MaxEventBacklog = queue.Count;
			wait_on_notice.Set();
		}

		internal int Backlog()
		{
			isy_logger.WriteEntry(DEBUG1, "The current event backlog is " + queue.Count + " events.");
			return queue.Count;
		}

		internal void Flush()
		{
			flushing = true;
			while (queue.Count > 0)
			{
				Thread.Sleep(10);
			}
			flushing = false;
		}

		internal void Shutdown()
		{
			running = false;
		}

		private void QueueLoop()
		{
			while (running)
			{
				// The 250 ms timeout lets the loop recheck running, so Shutdown takes effect
				// within that interval even when no new events arrive.
				if (wait_on_notice.WaitOne(250))
				{
					while (queue.Count > 0)
					{
						if (!flushing)
						{
							isyEventArgs e = (isyEventArgs)queue[0];
							the_isy.ProcessEvent(this, e);
						}
						lock (queue.SyncRoot)
						{
							// Removal comes after processing, so Backlog still counts the event
							// currently being handled.
							queue.RemoveAt(0);
						}
						isy_logger.WriteEntry(DEBUG1, "Event removed from queue. Queue size = " + queue.Count);
					}
					the_isy.ProcessEvent(this, new isyEventArgs(new isy.isyEvent(isy.EventTypes.EVENT_QUEUE_EMPTY)));
				}
			}
		}
	}
}
