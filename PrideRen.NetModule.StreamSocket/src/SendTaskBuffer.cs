/*
 * Fixed ring of send slots between producers and a sending thread. Add, under a lock, stores a
 * command in the next slot with the next sequence number. RunNext serializes the oldest pending
 * command into sendBuffer and frees its slot. A slot's isCompleted flag is the handoff: the
 * producer sets it false after the command is stored, and the consumer sets it true after
 * serializing. RunNext takes no lock, so calls to it must not overlap.
 */
namespace PrideRen.NetModule.StreamSocket
{
	using System.Threading;

	internal class SendTaskBuffer
	{
		public readonly int capacity;

		public readonly StreamSocketBuffer sendBuffer;

		private volatile int nextInsertTask;

		private volatile int nextRunTask;

		private readonly SendTask[] sendTasks;

		private volatile int sequence = -1;

		private volatile int lastSendedSequence = -1;

		private readonly object lockForAddTask = new object();

		public SendTaskBuffer(int capacity, StreamSocketBuffer sendBuffer)
		{
			this.nextRunTask = 0;
			this.nextInsertTask = 0;
			this.lastSendedSequence = -1;
			this.sendBuffer = sendBuffer;
			this.sendTasks = new SendTask[capacity];
			this.capacity = capacity;
			for (int i = 0; i < capacity; i++)
			{
				this.sendTasks[i] = new SendTask();
			}
		}

		/// <summary>
		/// Restarts numbering at 0 and turns off the order check, leaving slots and positions as
		/// they are.
		/// </summary>
		public void Clear()
		{
			this.sequence = -1;
			this.lastSendedSequence = -1;
		}

		/// <summary>
		/// Empties every slot and rewinds both positions but keeps sequence, so numbering goes on
		/// from the last number given.
		/// </summary>
		public void Reset()
		{
			this.lastSendedSequence = -1;
			this.nextRunTask = 0;
			this.nextInsertTask = 0;
			for (int i = 0; i < this.sendTasks.Length; i++)
			{
				this.sendTasks[i].Reset();
			}
		}

		public int Add(StreamCommand command)
		{
			int seq;
			lock (this.lockForAddTask)
			{
				seq = -1;
				SendTask sendTask = this.sendTasks[this.nextInsertTask];
				// An uncompleted slot means the ring is full. Add then polls for about 100 ms and
				// returns -1 without storing the command, even if the slot freed meanwhile.
				if (!sendTask.isCompleted)
				{
					Logs.Add("ThreadStreamSocket.SendTaskBuffer.Add(): tasksBuffer overflow! Waiting...", LoggerLevel.WARNING);
					int waited = 0;
					while (!sendTask.isCompleted && waited < 100)
					{
						Thread.Sleep(1);
						waited++;
					}
					if (waited >= 100)
					{
						Logs.Add("ThreadStreamSocket.SendTaskBuffer.Add(): Epic fail on waiting!", LoggerLevel.ERROR);
					}
				}
				else
				{
					// A null command is refused by Insert and takes neither a number nor a slot.
					seq = sendTask.Insert(command, this.sequence + 1);
					if (seq < 0)
					{
						return seq;
					}
					this.sequence = seq;
					this.nextInsertTask++;
					if (this.nextInsertTask >= this.capacity)
					{
						this.nextInsertTask = 0;
					}
				}
			}
			return seq;
		}

		public StreamCommand RunNext()
		{
			SendTask sendTask = this.sendTasks[this.nextRunTask];
			if (sendTask.isCompleted)
			{
				return null;
			}
			// Read once: after Run a producer may put the next command in this slot.
			StreamCommand command = sendTask.streamCommand;
			int seq = command.seq;
			// Numbers must rise by exactly one: after 5 only 6 is run, and anything else leaves
			// the slot pending and returns null. The check is off until the first send after
			// construction, Clear or Reset.
			if (this.lastSendedSequence > -1 && (seq <= this.lastSendedSequence || seq - this.lastSendedSequence > 1))
			{
				Logs.Add("ThreadStreamSocket.SendTaskBuffer.RunNext(): tasksBuffer is in invalid state!", LoggerLevel.ERROR);
				return null;
			}
			sendTask.Run(this.sendBuffer);
			this.lastSendedSequence = seq;
			this.nextRunTask++;
			if (this.nextRunTask >= this.capacity)
			{
				this.nextRunTask = 0;
			}
            return command;
		}

		private class SendTask
		{
			public volatile StreamCommand streamCommand;

			public volatile bool isCompleted = true;

			public void Run(StreamSocketBuffer buffer)
			{
				buffer.Serialize(this.streamCommand);
				// Sets isSended and then isCompleted; once isCompleted is true, producers may
				// reuse the slot.
				isCompleted = (this.streamCommand.isSended = true);
			}

			public int Insert(StreamCommand command, int sequence)
			{
				if (command == null)
				{
					Logs.Add("ThreadStreamSocket.SendTask.Insert(): command is null!", LoggerLevel.WARNING);
					return -1;
				}
				// isCompleted is written last, so a consumer that sees it false already sees the
				// command and its number.
				command.isSended = false;
				this.streamCommand = command;
				this.streamCommand.seq = sequence;
				this.isCompleted = false;
				return this.streamCommand.seq;
			}

			public void Reset()
			{
				this.streamCommand = null;
				this.isCompleted = true;
			}
		}
	}
}
