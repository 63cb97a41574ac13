/*
 * Groups call target names, a return type and a timeout mode; the delegate edits a Target in place
 * by reference.
 */
using System;

namespace vaIPCnet
{
	public struct Target
	{
		public string server;
		public string service;
		public string _class;
		public string method;
		public Type return_type;

		public TimeoutType timeout_type;
	}
	public delegate void TargetModifierDelegate(ref Target target);
}
