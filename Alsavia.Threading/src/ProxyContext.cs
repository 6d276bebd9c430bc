/*
 * Invokes a named method by reflection on a target supplied by a subclass, and returns either the
 * method's result or the exception that occurred. InstanceWorkMethodProxyContext supplies a fixed
 * object as that target.
 */
using System;
using System.Reflection;
using System.Security.Permissions;

namespace Alsavia.Threading
{
	public abstract class ProxyContextBase
	{
		private readonly string methodName;

		protected abstract object GetInvokeTarget();

		protected ProxyContextBase(string methodName)
		{
			this.methodName = methodName;
		}

		[ReflectionPermission(SecurityAction.Demand, Flags = ReflectionPermissionFlag.MemberAccess)]
		public object InvokeMethodThroughReflection(System.Type[] typesOfTargetMethod, object[] dataToPassIn)
		{
			try
			{
				object invokeTarget = this.GetInvokeTarget();
				Type invokeType = this.GetInvokeType(invokeTarget);
				// Matches by name and exact parameter types among public and non-public, static
				// and instance methods; if nothing matches, mi is null and the resulting
				// NullReferenceException is returned below.
				System.Reflection.MethodInfo mi = invokeType.GetMethod(this.methodName, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typesOfTargetMethod, null);
				return mi.Invoke(invokeTarget, dataToPassIn);
			}
			catch (Exception e)
			{
				// Exceptions are returned rather than thrown; Invoke wraps a failure inside the
				// invoked method in TargetInvocationException, so the inner exception is the
				// method's own.
				if (e.InnerException != null)
				{
					return e.InnerException;
				}

				return e;
			}
		}

		protected virtual System.Type GetInvokeType(object invokeTarget)
		{
			return invokeTarget.GetType();
		}
	}

	public class InstanceWorkMethodProxyContext : ProxyContextBase
	{
		public object mInvokeTarget;

		public InstanceWorkMethodProxyContext(object invokeTarget, string methodName) : base(methodName)
		{
			this.mInvokeTarget = invokeTarget;
		}

		protected override object GetInvokeTarget()
		{
			return this.mInvokeTarget;
		}
	}
}
