// Stand-in for the editor instance's start (the editor is a host program and is not rebuilt):
// opens a document file, serves it over the doc API and keeps running until stopped.
// Usage: Quaratia.EditorInstance <document.json> [--active]
using Quaratia.Editor;
using Quaratia.McpServer;
using Quaratia.McpServer.Hosting;

var window = EditorWindow.Open(args[0], args.Contains("--active"));
int port = DocApiHost.EnsureStarted(new LocalDocumentDirectory(window));
Console.WriteLine($"Editor instance: {window.FilePath} (active: {window.IsActive}) on doc API port {port}");
Thread.Sleep(Timeout.Infinite);
