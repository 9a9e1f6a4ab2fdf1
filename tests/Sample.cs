using Quaratia.Editor;
using Quaratia.McpServer;
using Quaratia.McpServer.Hosting;

// DocApiHost and McpHost are one per process, so the test classes take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Quaratia.McpServer.Tests
{
    /// <summary>
    /// The sample document (stubs/sample.rp.json) and the ids the tests look for in it.
    /// </summary>
    static class Sample
    {
        public static readonly Guid HOME = Guid.Parse("10000000-0000-0000-0000-000000000001");
        public static readonly Guid ABOUT = Guid.Parse("10000000-0000-0000-0000-000000000002");
        public static readonly Guid HEADER = Guid.Parse("20000000-0000-0000-0000-000000000001");
        public static readonly Guid STATE_1 = Guid.Parse("40000000-0000-0000-0000-000000000001");
        public static readonly Guid STATE_2 = Guid.Parse("40000000-0000-0000-0000-000000000002");

        /// <summary>Widget n of the sample: 1 Title, 2 Logo, 3 Form (group), 4 Submit, 5 Panel,
        /// 6 Greeting (state 1), 7 Farewell (state 2), 8 Header instance, 9 Menu (in Header).</summary>
        public static Guid Widget(int n) => Guid.Parse($"30000000-0000-0000-0000-{n:D12}");

        public static EditorWindow Open() => EditorWindow.Open(Path.Combine(AppContext.BaseDirectory, "sample.rp.json"), false);

        static readonly Lazy<int> DOC_API_PORT = new Lazy<int>(() => DocApiHost.EnsureStarted(new LocalDocumentDirectory(Open())));

        /// <summary>The editor instance of this test process, started as the editor starts it.</summary>
        public static int DocApiPort => DOC_API_PORT.Value;

        /// <summary>The width and height written in a PNG's header.</summary>
        public static (int Width, int Height) PngSize(byte[] png)
            => (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }
}
