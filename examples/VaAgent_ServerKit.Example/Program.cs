// VaAgent_ServerKit's example: the agent app server over stdio, with the language-model stand-in (stubs/llm).
return await VaAgent_ServerKit.AppServerHost.RunStdioAsync(new VaAgent_ServerKit.Stubs.StubLlmClient());
