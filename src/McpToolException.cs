using System;

namespace Quaratia.McpServer
{
    /// <summary>
    /// A failure whose message is meant for the MCP client: an unknown id, a bad argument, a
    /// document that is gone. The tools return it as a tool error, the doc API as a 400 reply.
    /// </summary>
    public class McpToolException : Exception
    {
        public McpToolException(string message) : base(message)
        {
        }
    }
}
