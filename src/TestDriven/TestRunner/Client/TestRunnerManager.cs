/*
 * Publishes this object on a loopback TCP channel so that a remote caller can hand over an
 * ITestRunner, which local callers then wait for and read. GetUrl creates and registers the
 * channel on first use. Reads go through GetActiveLease, which forgets the runner once its lease
 * is missing, expired or unreadable. Renewal keeps only the current runner's lease alive.
 */
#region Using directives

using TortaTec.Remoting;
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Diagnostics;
using TestDriven.TestRunner.Framework;

#endregion

namespace TestDriven.TestRunner.Client
{
	public class TestRunnerManager : MarshalByRefObject, ITestRunnerManager, IDisposable, ISponsor
	{
		private string uri;
		private IChannel channel;

		private ITestRunner theTestRunner;

		public TestRunnerManager(string uri)
		{
			this.uri = uri;
		}

		#region IDisposable Members

		public void Dispose()
		{
			try
			{
				ChannelServices.UnregisterChannel(channel);
				channel = null;
			}
			catch (Exception ex)
			{
				Debug.WriteLine(ex, "StopListening");
			}
		}

		#endregion

		#region ITestRunnerManager Members

		public override object InitializeLifetimeService()
		{
			return null;// always returns an infinite lifetime
		}

		public string GetUrl()
		{
			if (channel == null)
			{
				IDictionary properties = new Hashtable();
				properties["name"] = "";
				// Port 0 lets the system pick a free port, so the URL is only known once the
				// channel is registered.
				properties["port"] = 0;
				properties["bindTo"] = "127.0.0.1";
				properties["priority"] = "2";
				channel = ChannelUtils.GetFullTcpChannel(properties);
				ChannelServices.RegisterChannel(channel);
				RemotingServices.Marshal(this, uri);
			}

			IChannelReceiver receiver = (IChannelReceiver) channel;
			return receiver.GetUrlsForUri(uri)[0];
		}

		public void SetTestRunner(ITestRunner runner)
		{
			try
			{
				this.theTestRunner = runner;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Waits up to span twice: if the runner is still missing or its lease has expired after
		/// the first wait, it waits once more, so a 5 second span can block for about 10 seconds.
		/// </summary>
		public ITestRunner WaitForTestRunner(TimeSpan span)
		{
			waitForTestRunner(span);
			ITestRunner runner = GetTestRunner();
			if (runner == null)
			{
				waitForTestRunner(span);
				runner = GetTestRunner();
			}
			return runner;
		}

		private void waitForTestRunner(TimeSpan timeOut)
		{
			// Polls every 100 ms and returns as soon as a runner is set; otherwise it runs out the
			// full time-out.
			for (DateTime start = DateTime.Now; DateTime.Now < start + timeOut; Thread.Sleep(100))
			{
				if (theTestRunner != null)
					return;
			}
		}

		public ITestRunner GetTestRunner()
		{
			ILease lease = GetActiveLease();
			// A runner with no live lease is forgotten here, so later calls see null until a new
			// runner is set.
			if (lease == null)
				theTestRunner = null;
			return theTestRunner;
		}

		#endregion

		#region ISponsor Members

		public TimeSpan Renewal(ILease lease)
		{
			TimeSpan result;
			ILease testRunnerLease = GetActiveLease();
			string activeURI = RemotingServices.GetObjectUri((MarshalByRefObject) testRunnerLease);
			string sponsorURI = RemotingServices.GetObjectUri((MarshalByRefObject) lease);
			// Only the current runner's lease, matched by object URI, is renewed, by 2 seconds;
			// any other lease gets zero and is left to expire.
			if (activeURI == sponsorURI)
			{
				result = TimeSpan.FromSeconds(2);
			}
			else
			{
				result = TimeSpan.Zero;
			}
			return result;
		}

		private ILease GetActiveLease()
		{
			ILease lease = null;
			try
			{
				if (theTestRunner != null)
				{
					lease = ((MarshalByRefObject) theTestRunner).GetLifetimeService() as ILease;
					if (lease != null)
					{
						if (lease.CurrentState == LeaseState.Expired)
							lease = null;
					}
				}
			}
			catch (Exception)
			{
			}
			return lease;
		}

		#endregion
	}
}
