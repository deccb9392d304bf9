/*
 * Builds the Shell with its Blicks loaded, then runs it until shutdown.
 */
using TELTATRO.Blicks.Shell;

WebApplication app = await ShellHost.Build(args);
app.Run();
