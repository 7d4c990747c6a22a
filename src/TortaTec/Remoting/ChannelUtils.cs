/*
 * Builds .NET Remoting channels whose server formatter sinks use the "Full" typeFilterLevel, so
 * any remotable type can be deserialized in incoming calls. Each builder first tries the
 * constructor that accepts typeFilterLevel and falls back to the provider's default constructor if
 * that throws RemotingException. The parameterless TCP overload uses an unnamed channel on a port
 * chosen by the system.
 */
using System.Collections;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;

namespace TortaTec.Remoting
{
	internal class ChannelUtils
	{
		public ChannelUtils()
		{
		}

		public static TcpChannel GetFullTcpChannel()
		{
			IDictionary properties = new Hashtable();
			properties["name"] = "";
			// Port 0 lets the operating system pick a free port, so several channels in one
			// machine do not collide.
			properties["port"] = 0;
			// Force the 127.0.0.1 address
			properties["bindTo"] = "127.0.0.1";
			return GetFullTcpChannel(properties);
		}

		public static TcpChannel GetFullTcpChannel(IDictionary properties)
		{
			// The client side uses the default binary formatter; only incoming server-side
			// deserialization needs the Full level.
			BinaryClientFormatterSinkProvider clientSinkProvider = new BinaryClientFormatterSinkProvider();
			BinaryServerFormatterSinkProvider serverSinkProvider;
			try {
				IDictionary props = new Hashtable();
				props["typeFilterLevel"] = "Full";
				ICollection coll = new ArrayList();
				serverSinkProvider = new BinaryServerFormatterSinkProvider(props, coll);
			} catch (RemotingException) {
				serverSinkProvider = new BinaryServerFormatterSinkProvider();
			}
			TcpChannel channel = new TcpChannel(properties, clientSinkProvider, serverSinkProvider);
			return channel;
		}

		/// <summary>
		/// Same construction as the TCP builder, but with SOAP formatters over HTTP, and the caller
		/// supplies every channel property.
		/// </summary>
		public static HttpChannel GetFullHttpChannel(IDictionary properties)
		{
			SoapClientFormatterSinkProvider clientSinkProvider = new SoapClientFormatterSinkProvider();
			SoapServerFormatterSinkProvider serverSinkProvider;
			try {
				IDictionary props = new Hashtable();
				props["typeFilterLevel"] = "Full";
				ICollection coll = new ArrayList();
				serverSinkProvider = new SoapServerFormatterSinkProvider(props, coll);
			} catch (RemotingException) {
				serverSinkProvider = new SoapServerFormatterSinkProvider();
			}
			HttpChannel channel = new HttpChannel(properties, clientSinkProvider, serverSinkProvider);
			return channel;
		}
	}
}
