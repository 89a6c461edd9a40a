/*
 * Base for applications run on a simulated Node, which is injected through the explicit
 * INodeApplication.SetNode. Start runs Initialize and then the subclass's Run on the calling
 * thread, and reports the outcome to the simulator's event log. If SetNode was never called, Start
 * logs an error and returns without running. An exception from Initialize or Run is logged as an
 * error instead of propagating. A nonzero return code is logged as a warning and zero as a notice.
 */
using System;
using System.Threading;
using System.Collections;

namespace NetSim.Core
{
	/// <summary>
	/// Summary description for NodeApplication.
	/// </summary>
	public abstract class NodeApplication : StructureObject, INodeApplication
	{
		private Node node;
		protected Node Node
		{
			get { return node; }
		}
		void INodeApplication.SetNode(Node n)
		{
			if (n == null)
				throw new ArgumentNullException ("n"); 
			node = n;
		}
		protected abstract int Run();

		Thread mainThread;
		Thread INodeApplication.MainThread
		{
			set { mainThread = value; }
			get { return mainThread; }
		}
		protected ArrayList ThreadList = new ArrayList();
		Thread[] INodeApplication.Threads
		{
			get { return (Thread[]) ThreadList.ToArray (typeof (Thread)); }
		}
		public NodeApplication()
		{
		}

		protected virtual void Initialize()
		{
		}

		public void Start()
		{
			if (this.Node == null)
			{
				Simulator.GetInstance().Events.Error(
					string.Format("Cannot start an application {0}: Node property has not been set", this.GetType().FullName));
				return;
			}

			int retCode;
			try
			{
				Initialize();
				retCode = Run();
			}
			catch (Exception e)
			{
				Simulator.GetInstance().Events.Error(
					string.Format ("Application ({0}) threw an exception", this.GetType().FullName), e);
				return;
			}

			if (retCode != 0)
				Simulator.GetInstance().Events.Warning(
					string.Format ("Application ({0}) exited with code {1}", this.GetType().FullName, retCode));
			else
				Simulator.GetInstance().Events.Notice(
					string.Format ("Application ({0}) exited with code {1}", this.GetType().FullName, retCode));
		}
	}
}
