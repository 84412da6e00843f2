/*
 * Sends queued messages one at a time per destination client, holding the rest until each one is
 * acknowledged. Add appends a message and sends it at once only when nothing for that client is
 * already queued. ProcessAck drops the item with the matching id and sends the oldest remaining
 * item for the same client. Sending itself is left to the handler passed to the constructor, which
 * receives the owner object and the item.
 */
namespace NetworkUtils
{
	using System;
	using System.Net.Sockets;
	using System.Collections.Generic;

	public class OutgoingMsgQueue
	{
		private List<SendQueueItem> queue = new List<SendQueueItem>();
		public event Action<object, SendQueueItem> OnSendMessageEvent;
		private Object Owner;
		
		public OutgoingMsgQueue(Action<object, SendQueueItem> SendFromQueueMethod, object owner)
		{
			OnSendMessageEvent += SendFromQueueMethod;
			Owner = owner;
		}
		
		private void Send(SendQueueItem i)
		{
			OnSendMessageEvent(Owner, i);
		}
		
		public void Clear()
		{
			queue.Clear();
		}

		public void RemoveAllMsgsForDest(TcpClient dest)
		{
			for (int i=queue.Count-1; i >= 0 ; i--)
			{
				if (queue[i].Dest == dest) queue.RemoveAt(i);
			}
		}
		
		public void ProcessAck(long id)
		{
			TcpClient dest = null;
			for (int i=0; i < queue.Count; i++)
			{
				if (queue[i].Id == id)
				{
					dest = queue[i].Dest;
					queue.RemoveAt(i);
					break;
				}
			}
			// An id that is not in the queue leaves dest null, so nothing is sent.
			ProcessNextSend(dest);
		}
		
		private void ProcessNextSend(TcpClient dest)
		{
			if (dest == null) return;
			for (int i=0; i < queue.Count; i++)
			{
				if (queue[i].Dest == dest)
				{
					Send(queue[i]);
					return;
				}
			}
		}
		
		public void Add(object msg, Int64 id, TcpClient dest)
		{
			bool bActiveForThisClient = false;
			foreach (SendQueueItem item in queue)
			{
				if (item.Dest == dest)
				{
					bActiveForThisClient = true;
					break;
				}
			}

			SendQueueItem newItem = new SendQueueItem(msg, id, dest);
			queue.Add(newItem);
			if (! bActiveForThisClient) ProcessNextSend(dest);
		}
	}
	
	public class SendQueueItem
	{
		public object Msg;
		public TcpClient Dest;
		public Int64 Id;
		public SendQueueItem(object msg, Int64 id, TcpClient dest)
		{
			Msg = msg;
			Dest = dest;
			Id = id;
		}
	}
}
