namespace Quaratia.McpServer.Hosting
{
    public static class DocApiRoutes
    {
        public const string DOCUMENT = "/docapi/document";
        public const string SITEMAP = "/docapi/sitemap";
        public const string COMPONENTS = "/docapi/components";
        public const string DIAGRAM = "/docapi/diagram";
        public const string INTERACTIONS = "/docapi/interactions";
        public const string ANNOTATIONS = "/docapi/annotations";
        public const string WIDGET_IMAGE = "/docapi/widgetimage";
        public const string SCREENSHOT = "/docapi/screenshot";
        public const string SELECTION = "/docapi/selection";

        /// <summary>
        /// Response header carrying a description of a returned image. The body stays raw image
        /// bytes; clients that don't care may ignore the header.
        /// </summary>
        public const string IMAGE_DESCRIPTION_HEADER = "X-Ax-Image-Description";
    }
}
