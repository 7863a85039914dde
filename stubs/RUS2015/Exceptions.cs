// Stand-in for the host's datasource framework (BravaLor.Datasources.RUS2015), which can't be had
// here: only what the plug-ins and the example host call.
using System;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string Message) : base(Message) { }
    }

    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException(string Message) : base(Message) { }
    }
}
