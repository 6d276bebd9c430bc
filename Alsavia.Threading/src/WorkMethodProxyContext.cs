/*
 * Locates the reflection target for a work method named by assembly and class name. For a static
 * method there is no target object, and the type is loaded from the named assembly. Otherwise each
 * GetInvokeTarget call creates a new instance through Activator, and that instance's runtime type
 * is used. The three-argument constructor defaults to instance methods.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;

namespace Alsavia.Threading
{
    public class WorkMethodProxyContext : ProxyContextBase
    {
        private readonly string assemblyName;
        private readonly string className;
        private readonly bool IsStatic;

        public WorkMethodProxyContext(string assemblyName, string className, string methodName, bool isStatic)
            : base(methodName)
        {
            this.assemblyName = assemblyName;
            this.className = className;
            this.IsStatic = isStatic;
        }

        public WorkMethodProxyContext(string assemblyName, string className, string methodName)
            : this(assemblyName, className, methodName, false)
        {
        }

        protected override object GetInvokeTarget()
        {
            if (this.IsStatic)
            {
                return null;
            }
            // Activator.CreateInstance with these names needs a public parameterless constructor,
            // and Unwrap extracts the object from the returned ObjectHandle.
            return Activator.CreateInstance(assemblyName, className).Unwrap();
        }

        protected override Type GetInvokeType(object invokeTarget)
        {
            if (this.IsStatic)
            {
                return Assembly.Load(assemblyName).GetType(className);
            }
            return invokeTarget.GetType();
        }
    }
}
