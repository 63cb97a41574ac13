// Starts the inspections server host, passing the command-line arguments through unchanged.
TelvoVan.VaCodeInspections.PWServer.ServerHost.Run(args);
