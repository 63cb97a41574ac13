// Stand-in for the editor add-in that drives the inspections server (the add-in is not part of
// this program): sends one PWServer request per run, built from the project's own message
// classes, through vaIPCnet, and prints the reply as JSON.
//   pwclient [--instance NAME] Request ['{"Field": value, ...}']
// NAME defaults to the server's own name, PWServer.
using System;
using System.Reflection;
using Newtonsoft.Json;
using vaIPCnet;

int at = 0;
string instance = null;
if (args.Length > 1 && args[0] == "--instance")
{
	instance = args[1];
	at = 2;
}
if (args.Length <= at)
{
	Console.Error.WriteLine("usage: pwclient [--instance NAME] Request ['{\"Field\": value}']");
	return 2;
}
Type message = typeof(TelvoVan.VaCodeInspections.IPC.Messages.PWServer).GetNestedType(args[at]);
if (message == null || !typeof(InvokeMessage).IsAssignableFrom(message))
{
	Console.Error.WriteLine("unknown request: " + args[at]);
	return 2;
}
object request = JsonConvert.DeserializeObject(args.Length > at + 1 ? args[at + 1] : "{}", message);
Type reply = message.GetNestedType("ReturnValue") ?? typeof(Reply);
object[] call = { request, instance, null, true };
try
{
	typeof(InvokeOnServer).GetMethod(nameof(InvokeOnServer.invoke)).MakeGenericMethod(reply, message).Invoke(null, call);
}
catch (TargetInvocationException e)
{
	Console.Error.WriteLine("error: " + e.InnerException.Message);
	return 1;
}
Console.WriteLine(JsonConvert.SerializeObject(call[2], Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter()));
return 0;
