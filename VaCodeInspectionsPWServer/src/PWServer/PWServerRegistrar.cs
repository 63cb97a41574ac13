/*
 * Links PWServer message types to one handler class by calling Dispatcher.AddInvokeHandler once
 * per type in IPC.Messages.PWServer. Each of the thirty calls pairs a message type with
 * PwServerHandlers, under the shared "PWServer" string and a second string that repeats the type's
 * name. The class holds no state, so whatever table these calls fill lives in Dispatcher.
 */
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.PWServer;

internal static class PWServerRegistrar
{
	/// <summary>
	/// Adds all thirty pairs in one pass. It takes no arguments and returns nothing, so callers get
	/// no report of which pairs were added.
	/// </summary>
	internal static void RegisterHandlers()
	{
		// In every call here the second string is the exact name of the generic message type, for
		// example Initialize with "Initialize". A new message added to this list keeps that
		// pattern by using its own type name.
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.Initialize, PwServerHandlers>("PWServer", "Initialize");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.Quit, PwServerHandlers>("PWServer", "Quit");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetStats, PwServerHandlers>("PWServer", "GetStats");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.ResetStatsSession, PwServerHandlers>("PWServer", "ResetStatsSession");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetQueueState, PwServerHandlers>("PWServer", "GetQueueState");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetRunState, PwServerHandlers>("PWServer", "GetRunState");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.ControlQueue, PwServerHandlers>("PWServer", "ControlQueue");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.ExecuteTaskActions, PwServerHandlers>("PWServer", "ExecuteTaskActions");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetLogs, PwServerHandlers>("PWServer", "GetLogs");
		// InitiateSolutionUpdate, UpdateSolutionProject and UpdateSolutionEnd are registered as
		// three separate operations, so each of these steps arrives as its own request.
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.InitiateSolutionUpdate, PwServerHandlers>("PWServer", "InitiateSolutionUpdate");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.UpdateSolutionProject, PwServerHandlers>("PWServer", "UpdateSolutionProject");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.UpdateSolutionEnd, PwServerHandlers>("PWServer", "UpdateSolutionEnd");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.NotifyFilesSaved, PwServerHandlers>("PWServer", "NotifyFilesSaved");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.RequestReparse, PwServerHandlers>("PWServer", "RequestReparse");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.NotifyFixesApplied, PwServerHandlers>("PWServer", "NotifyFixesApplied");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.UpdateBuffers, PwServerHandlers>("PWServer", "UpdateBuffers");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.SetCheckersConfig, PwServerHandlers>("PWServer", "SetCheckersConfig");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.SetPWSettings, PwServerHandlers>("PWServer", "SetPWSettings");
		// ExportDb and BackupDb are distinct message types with separate registrations, even
		// though both name the same handler class.
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.ExportDb, PwServerHandlers>("PWServer", "ExportDb");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.BackupDb, PwServerHandlers>("PWServer", "BackupDb");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.CollectSupportInfo, PwServerHandlers>("PWServer", "CollectSupportInfo");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetFanoutQuestions, PwServerHandlers>("PWServer", "GetFanoutQuestions");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.AnswerFanoutQuestion, PwServerHandlers>("PWServer", "AnswerFanoutQuestion");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetResults, PwServerHandlers>("PWServer", "GetResults");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetFixDetails, PwServerHandlers>("PWServer", "GetFixDetails");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetResultFacets, PwServerHandlers>("PWServer", "GetResultFacets");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.GetSuppressions, PwServerHandlers>("PWServer", "GetSuppressions");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.AddSuppressions, PwServerHandlers>("PWServer", "AddSuppressions");
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.RemoveSuppressions, PwServerHandlers>("PWServer", "RemoveSuppressions");
		// BrowseDb is the last of the thirty entries. Adding a message means adding another line
		// with the same handler class and the same two-string pattern.
		Dispatcher.AddInvokeHandler<IPC.Messages.PWServer.BrowseDb, PwServerHandlers>("PWServer", "BrowseDb");
	}
}
