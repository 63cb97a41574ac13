using System;
using System.Security.Principal;
using System.Runtime.CompilerServices;

namespace vaIPCnet
{
    public struct Target
    {
        public string server;
        public string service;
        public string _class;
        public string method;
        public Type return_type;
        public a timeout_type;
    };

    /// <summary>
    /// Target is a struct, so modifiers must take it by ref for changes to reach the caller.
    /// </summary>
    public delegate void TargetModifierDelegate(ref Target target);
};
