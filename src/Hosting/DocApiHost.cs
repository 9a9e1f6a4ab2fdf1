/*
 * Runs a Kestrel server on the loopback address that answers GET requests with JSON or image data
 * drawn from an IDocumentDirectory. EnsureStarted creates at most one host per process under a
 * lock, and Start walks upward from PORT_MIN until a port binds. MapRoutes wires each route to a
 * directory call made against the first document the directory lists. Every handler is wrapped by
 * Handle, so failures become a 400 plain-text reply. Small query helpers parse optional GUID,
 * integer and boolean parameters, and Json and Image write the response body.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Quaratia.McpServer.Dto;
using Quaratia.McpServer.Mapping;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Quaratia.McpServer.Hosting
{
    /// <summary>
    /// 文档 HTTP API 的宿主。
    /// 监听 loopback 上首个可用端口，把只读文档 API 经 HTTP 暴露给 MCP 服务端调用。
    /// </summary>
    public class DocApiHost
    {
        internal const int PORT_MIN = 34767;      // 默认 34767-34866 动态端口范围
        /// <summary>
        /// Start gives up after this many consecutive ports, so the last port tried is PORT_MIN +
        /// 99.
        /// </summary>
        internal const int MAX_PORT_ATTEMPTS = 100;

        /// <summary>
        /// Serializes first-time creation so concurrent callers cannot start two hosts.
        /// </summary>
        static readonly object START_LOCK = new object();
        /// <summary>
        /// Assigned only after Start returns, so a failed start leaves it null and the next
        /// EnsureStarted call tries again.
        /// </summary>
        static DocApiHost INSTANCE;

        public int Port { get; private set; }

        /// <summary>
        /// 全进程单例入口：没启过就启动，返回 API 端口。
        /// </summary>
        public static int EnsureStarted(IDocumentDirectory directory)
        {
            lock (START_LOCK)
            {
                if (INSTANCE == null)
                {
                    var host = new DocApiHost();
                    host.Start(directory);
                    INSTANCE = host;
                }
                return INSTANCE.Port;
            }
        }

        /// <summary>
        /// Keeps the running web host referenced; set only once StartAsync has succeeded.
        /// </summary>
        IWebHost _Host;

        void Start(IDocumentDirectory directory)
        {
            for (int attempt = 0; attempt < MAX_PORT_ATTEMPTS; attempt++)
            {
                // Attempt 0 listens on 34767, attempt 5 on 34772.
                int port = PORT_MIN + attempt;
                // A new host is built for each attempt because the listen endpoint is fixed when
                // Kestrel is configured.
                var host = new WebHostBuilder()
                    .UseKestrel(options =>
                    {
                        options.AddServerHeader = false;
                        options.Listen(System.Net.IPAddress.Loopback, port);
                    })
                    .ConfigureServices(services => services.AddRouting())
                    .Configure(app =>
                    {
                        app.UseRouting();
                        app.UseEndpoints(endpoints => MapRoutes(endpoints, directory));
                    })
                    .Build();
                try
                {
                    // Blocking on StartAsync makes a bind failure surface here synchronously,
                    // where the catch can move on to the next port.
                    host.StartAsync().GetAwaiter().GetResult();
                    _Host = host;
                    Port = port;
                    Quaratia.IO.Logging.LogPost($"MCP doc API listening on 127.0.0.1:{port}");
                    return;
                }
                catch (System.IO.IOException ex) when (ex.InnerException is AddressInUseException)
                {
                    // Only a port-in-use failure is caught; the unusable host is disposed before
                    // the next attempt, and any other exception propagates out of Start and
                    // EnsureStarted.
                    host.Dispose();
                }
            }
            // Reached only when every port in the range was in use.
            throw new Exception("MCP doc API start failed: no available port.");
        }

        static void MapRoutes(IEndpointRouteBuilder endpoints, IDocumentDirectory directory)
        {
            // Re-read on every request, so each route works on whatever document is listed first
            // at that moment; with none open, Handle turns the McpToolException into a 400
            // carrying its message.
            string CurrentDocumentId()
            {
                var document = directory.ListDocuments().FirstOrDefault();
                if (document == null)
                    throw new McpToolException("No document is open in this instance.");
                return document.DocumentId;
            }

            // This route needs no open document: with none, FirstOrDefault yields null and that
            // null is handed to McpJson.Serialize instead of raising an error.
            endpoints.MapGet(DocApiRoutes.DOCUMENT, Handle(context =>
                Json(context, directory.ListDocuments().FirstOrDefault())));
            endpoints.MapGet(DocApiRoutes.SITEMAP, Handle(context =>
                Json(context, directory.GetSitemap(CurrentDocumentId()))));
            endpoints.MapGet(DocApiRoutes.COMPONENTS, Handle(context =>
                Json(context, directory.ListComponents(CurrentDocumentId()))));
            // packageId is mandatory through the throw expression, while diagramId and maxDepth
            // may be null and includeStyle is false when absent.
            endpoints.MapGet(DocApiRoutes.DIAGRAM, Handle(context => Json(context, directory.GetDiagram(
                CurrentDocumentId(), QueryId(context, "packageId")
                    ?? throw new McpToolException("packageId is required."),
                QueryId(context, "diagramId"), QueryInt(context, "maxDepth"),
                QueryBool(context, "includeStyle")))));
            // widgetPath is passed on as the raw first value, possibly null, with no GUID check.
            endpoints.MapGet(DocApiRoutes.INTERACTIONS, Handle(context => Json(context, directory.GetInteractions(
                CurrentDocumentId(), QueryId(context, "packageId")
                    ?? throw new McpToolException("packageId is required."),
                context.Request.Query["widgetPath"].FirstOrDefault()))));
            endpoints.MapGet(DocApiRoutes.ANNOTATIONS, Handle(context => Json(context, directory.GetAnnotations(
                CurrentDocumentId(), QueryId(context, "pageId")))));
            endpoints.MapGet(DocApiRoutes.WIDGET_IMAGE, Handle(context => Image(context, directory.GetWidgetImage(
                CurrentDocumentId(), QueryId(context, "packageId")
                    ?? throw new McpToolException("packageId is required."),
                context.Request.Query["widgetPath"].FirstOrDefault(), QueryId(context, "diagramId")))));
            endpoints.MapGet(DocApiRoutes.SCREENSHOT, Handle(context =>
            {
                var widgetIds = context.Request.Query["widgetIds"].FirstOrDefault();
                // A missing or empty widgetIds gives null; otherwise a value such as "a,b" is
                // split on commas and each part goes through Guid.Parse, whose FormatException
                // Handle reports as a 400 with its message.
                var ids = string.IsNullOrEmpty(widgetIds) ? null
                    : widgetIds.Split(',').Select(Guid.Parse).ToList();
                // maxDimension falls back to 2048 when the parameter is omitted.
                return Image(context, directory.GetScreenshot(CurrentDocumentId(),
                    QueryId(context, "packageId")
                        ?? throw new McpToolException("packageId is required."),
                    QueryId(context, "diagramId"), ids,
                    QueryInt(context, "maxDimension") ?? 2048));
            }));
            endpoints.MapGet(DocApiRoutes.SELECTION, Handle(context =>
                Json(context, directory.GetSelection(CurrentDocumentId()))));
        }

        // 异常回写为纯文本：业务/参数错误回写异常消息，其他异常回写完整异常文本并记录日志；
        // 状态码统一为 400。
        static RequestDelegate Handle(Func<HttpContext, Task> handler)
        {
            return async context =>
            {
                try
                {
                    await handler(context);
                }
                catch (Exception ex)
                {
                    // FormatException, such as one raised by Guid.Parse or int.Parse on a query
                    // value, gets its short message like a user error, yet is still logged,
                    // because only McpToolException skips the log.
                    bool isUser = ex is McpToolException || ex is FormatException;
                    string message = isUser ? ex.Message : ex.ToString();
                    if (!(ex is McpToolException))
                        Quaratia.IO.Logging.LogError($"MCP doc API error: {ex}");
                    context.Response.StatusCode = 400;
                    context.Response.ContentType = "text/plain";
                    await context.Response.WriteAsync(message);
                }
            };
        }

        static Task Json<T>(HttpContext context, T value)
        {
            context.Response.ContentType = "application/json";
            // The whole value is serialized into a single string before it is written.
            return context.Response.WriteAsync(McpJson.Serialize(value));
        }

        static async Task Image(HttpContext context, ImagePayload payload)
        {
            context.Response.ContentType = payload.MimeType;
            // The description is percent-escaped so that non-ASCII text stays valid as a header
            // value; the header is left out when the description is empty.
            if (!string.IsNullOrEmpty(payload.Description))
                context.Response.Headers[DocApiRoutes.IMAGE_DESCRIPTION_HEADER] = Uri.EscapeDataString(payload.Description);
            await context.Response.Body.WriteAsync(payload.Data);
        }

        // 缺省或空 -> null；非法 GUID 抛出 McpToolException。
        static Guid? QueryId(HttpContext context, string name)
        {
            // Only the first value of a repeated parameter is considered.
            var value = context.Request.Query[name].FirstOrDefault();
            if (string.IsNullOrEmpty(value))
                return null;
            // For example, packageId=abc throws "'abc' is not a valid packageId (expected a
            // GUID)."
            if (!Guid.TryParse(value, out Guid id))
                throw new McpToolException($"'{value}' is not a valid {name} (expected a GUID).");
            return id;
        }

        static int? QueryInt(HttpContext context, string name)
        {
            var value = context.Request.Query[name].FirstOrDefault();
            // Non-numeric text makes int.Parse throw FormatException, which is answered with its
            // message; out-of-range text throws OverflowException, which Handle answers with the
            // full exception text.
            return string.IsNullOrEmpty(value) ? null : int.Parse(value);
        }

        static bool QueryBool(HttpContext context, string name)
        {
            var value = context.Request.Query[name].FirstOrDefault();
            // The comparison is case-sensitive: only "true" and "1" give true, while "True", "yes"
            // or a missing parameter give false.
            return value == "true" || value == "1";
        }
    }
}
