using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace CrtImplementationDetails
{
    // Stores cleanup handlers and runs each of them when the AppDomain
    // unloads or the process exits.

    internal class ModuleUninitializer : Stack
    {

        static object lockUninit = new object();
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate serves both events, so stored handlers run on whichever of the two the
            // runtime raises.
            EventHandler handleEvents = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handleEvents;
            AppDomain.CurrentDomain.ProcessExit += handleEvents;
        }

        // This is the real cleanup routine which syncronously gets called
        // for each of the stored events
        // The function needs to be marked with the following attr/attributes,
        // so that its guaranteed to run uninterrupted by outside logic
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            lock (lockUninit)
            {
                // A Stack enumerates newest first, so handlers run in reverse order of
                // registration.
                foreach (EventHandler eachHandler in this)
                {
                    // A handler must not call AddHandler: the lock is re-entrant on this thread,
                    // and pushing during enumeration makes the enumerator throw.
                    eachHandler(source, arguments);
                }
            }
        }

        // This routine stores the delegate object in the stack which will
        // guarantee the invocation of it.
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            lock (lockUninit)
            {
                // Preparing at registration means the handler's code is ready before shutdown
                // begins.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
        }

    }

    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo
        info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
        {
        }
        public OpenMPWithMultipleAppdomainsException()
        {
        }

    }

}
