namespace Quaratia.McpServer
{
    /// <summary>
    /// A running editor instance's doc API and the document open in it, as discovery found them.
    /// </summary>
    public class DocApiInstance
    {
        public int Port { get; set; }
        /// <summary>The document id that the instance gave its open document.</summary>
        public string DocToken { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsActive { get; set; }
    }
}
