/*
 * Base for packet-processing modules attached to a Node: subclasses override the by-ref
 * ReceivePacket and SendPacket hooks, which do nothing here, and emit packets through two events.
 * SendNewPacket hands the packet to ManagedThreadPool, so SendNewPacketEvent subscribers run later
 * on a pool thread and receive this module's ID. ReceiveNewPacket calls its subscribers at once on
 * the caller's thread, passing the module ID it was given.
 */
using System.Threading;
using System.Runtime.CompilerServices;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for Module.
	/// </summary>
	public abstract class Module : StructureObject, IModule
	{
		public Node Node
		{
			get { return this.node; }
			set { this.node = value; }
		}

		private Node node;

		public object ID
		{
			get { return this.id; }
			set { this.id = value; }
		}

		private object id;

		public delegate void NewPacketDelegate(object moduleID, PacketInfo pInfo);

		public Module()
		{}

		public virtual void ReceivePacket(ref PacketInfo pInfo)
		{}

		public virtual void SendPacket(ref PacketInfo pInfo)
		{}


		private NewPacketDelegate sendNewPacketHandlers;

		public event NewPacketDelegate SendNewPacketEvent
		{
			// MethodImplOptions.Synchronized locks this instance, so concurrent subscribe and
			// unsubscribe calls cannot lose a handler when combining delegates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.sendNewPacketHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.sendNewPacketHandlers -= value;
			}
		}

		protected void SendNewPacket(PacketInfo pInfo)
		{
			ManagedThreadPool.QueueUserWorkItem(new WaitCallback(this.SendNewPacketCallback),
				pInfo);
		}

		private void SendNewPacketCallback(object state)
		{
			sendNewPacketHandlers(ID, (PacketInfo) state);
		}

		private NewPacketDelegate receiveNewPacketHandlers;

		public event NewPacketDelegate ReceiveNewPacketEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this.receiveNewPacketHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this.receiveNewPacketHandlers -= value;
			}
		}

		protected void ReceiveNewPacket(object moduleID, PacketInfo pInfo)
		{
			receiveNewPacketHandlers(moduleID, pInfo);
		}
	}
}
