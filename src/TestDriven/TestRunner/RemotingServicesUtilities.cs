/*
 * Publishes local objects over one TCP remoting channel, registered on first use and shared by all
 * callers in the process. GetUrl marshals an object under a fresh GUID URI and returns a URL that
 * another process can pass to Activator.GetObject.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using TortaTec.Remoting;

namespace TestDriven.TestRunner
{
	internal class RemotingServicesUtilities
	{
		private static TcpChannel channel;

		internal static TcpChannel EnsureChannelRegistered()
		{
		    // The channel is created and registered only on the first call; later calls return the
		    // same instance.
		    if ( channel == null )
		    {
                channel = ChannelUtils.GetFullTcpChannel();

                ChannelServices.RegisterChannel( channel );
		    }
		    return channel;
		}

		internal static string GetUrl( MarshalByRefObject ob )
		{
		    TcpChannel channel = EnsureChannelRegistered();
		    string objUri = System.Guid.NewGuid().ToString();
		    RemotingServices.Marshal( ob , objUri );

		    // Only the first URL is used when the channel reports several.
		    string url = channel.GetUrlsForUri( objUri )[ 0 ];
		    return url;
		}
	}
}
