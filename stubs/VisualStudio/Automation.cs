// Stand-in for Visual Studio's automation model (EnvDTE, EnvDTE80, VSLangProj), which this machine
// lacks. No interop interface is written out: each object is a RealProxy whose transparent proxy
// casts to the interface it stands for, and answers a call with its own public member of the same
// name, so only the members the code calls are answered.
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
	/// <summary>
	/// An automation object. Its proxy casts to the interface given and to every interface that
	/// one derives from (DTE for _DTE, _Solution for Solution, Process for Process2). Stand-ins
	/// passed in arrive unwrapped and stand-ins handed back leave as their proxies.
	/// </summary>
	public abstract class Automation : RealProxy, IRemotingTypeInfo
	{
		protected Automation(Type type) : base(type)
		{
		}

		public string TypeName
		{
			get { return GetProxiedType().FullName; }
			set { }
		}

		public bool CanCastTo(Type fromType, object o)
		{
			return fromType.IsAssignableFrom(GetProxiedType());
		}

		public override IMessage Invoke(IMessage message)
		{
			IMethodCallMessage call = (IMethodCallMessage) message;
			object[] args = call.Args;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] != null && RemotingServices.IsTransparentProxy(args[i]) && RemotingServices.GetRealProxy(args[i]) is Automation)
					args[i] = RemotingServices.GetRealProxy(args[i]);
			}

			MethodInfo method = GetType().GetMethod(call.MethodName, BindingFlags.Public | BindingFlags.Instance);
			if (method == null)
				return new ReturnMessage(new NotImplementedException("The Visual Studio stand-in has no " + GetProxiedType().Name + "." + call.MethodName), call);
			try
			{
				object result = method.Invoke(this, args);
				if (result is Automation)
					result = ((Automation) result).GetTransparentProxy();
				return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
			}
			catch (TargetInvocationException ex)
			{
				return new ReturnMessage(ex.InnerException, call);
			}
		}
	}
}
