// The till's entry point: build, initialise and run the Agent host.
await TelsaTia.Agent.AgentHost.RunAsync(args);
