using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Quaratia.Editor;
using Quaratia.McpServer.Dto;

namespace Quaratia.McpServer.Hosting
{
    /// <summary>
    /// Start of the MCP front end process. The editor instances are found by asking each port of
    /// DocApiHost's range on the loopback address for its open document.
    /// </summary>
    public static class McpFrontEndProgram
    {
        private static readonly HttpClient HTTP = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        /// <param name="args">An optional port for the MCP server; McpHost.DEFAULT_PORT otherwise.</param>
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : McpHost.DEFAULT_PORT;
            return McpFrontEnd.Run(port, Discover, () => Probe().Count, () => AxSettings.McpServerEnabled);
        }

        /// <summary>
        /// The running instances that have a document open.
        /// </summary>
        public static IReadOnlyList<DocApiInstance> Discover()
        {
            return Probe().Where(answer => answer.Document != null).Select(answer => new DocApiInstance
            {
                Port = answer.Port,
                DocToken = answer.Document.DocumentId,
                FileName = answer.Document.FileName,
                FilePath = answer.Document.FilePath,
                IsActive = answer.Document.IsActive
            }).ToList();
        }

        /// <summary>
        /// Every doc API that answered, with its open document (null when it has none).
        /// </summary>
        private static List<(int Port, DocumentInfoDto Document)> Probe()
        {
            var asks = Enumerable.Range(DocApiHost.PORT_MIN, DocApiHost.MAX_PORT_ATTEMPTS).Select(async port =>
            {
                try
                {
                    string json = await HTTP.GetStringAsync($"http://127.0.0.1:{port}{DocApiRoutes.DOCUMENT}");
                    return (Answered: true, Port: port, Document: McpJson.Deserialize<DocumentInfoDto>(json));
                }
                catch (Exception)
                {
                    return (Answered: false, Port: port, Document: (DocumentInfoDto)null);
                }
            }).ToList();
            return Task.WhenAll(asks).GetAwaiter().GetResult()
                .Where(answer => answer.Answered).Select(answer => (answer.Port, answer.Document)).ToList();
        }
    }
}
