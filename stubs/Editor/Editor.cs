// Stand-in for the editor's window state, settings and renderer: what only the host knows about
// an open document. The editor itself is not rebuilt; the renderer only draws widget boxes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Quaratia.DocumentModel;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using SkiaSharp;

namespace Quaratia.Editor
{
    /// <summary>
    /// One editor window with its open document, read from a JSON document file.
    /// </summary>
    public class EditorWindow
    {
        static readonly JsonSerializerOptions FILE_OPTIONS = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            AllowOutOfOrderMetadataProperties = true
        };

        public DesignDocument Document { get; set; }
        /// <summary>The document's image bytes by image hash.</summary>
        public Dictionary<string, byte[]> Images { get; set; } = new Dictionary<string, byte[]>();
        /// <summary>The page or component open in the window.</summary>
        public Guid OpenPackageId { get; set; }
        public List<Guid> SelectedIds { get; set; } = new List<Guid>();

        public string FilePath { get; private set; }
        /// <summary>Whether this is the window the user last worked in.</summary>
        public bool IsActive { get; private set; }

        public static EditorWindow Open(string filePath, bool isActive)
        {
            var window = JsonSerializer.Deserialize<EditorWindow>(File.ReadAllText(filePath), FILE_OPTIONS);
            window.FilePath = Path.GetFullPath(filePath);
            window.IsActive = isActive;
            return window;
        }

        public byte[] GetImageBytes(string imageHash)
        {
            return Images.GetValueOrDefault(imageHash);
        }
    }

    public static class AxSettings
    {
        public static string SettingsFilePath => Path.Combine(AxPlatform.ApplicationFiles.ApplicationData, "settings.json");

        /// <summary>
        /// The "MCP server" setting, read from the settings file each time; on unless the file
        /// says "mcpServerEnabled": false.
        /// </summary>
        public static bool McpServerEnabled
        {
            get
            {
                if (!File.Exists(SettingsFilePath))
                    return true;
                using var settings = JsonDocument.Parse(File.ReadAllText(SettingsFilePath));
                return !settings.RootElement.TryGetProperty("mcpServerEnabled", out var enabled) || enabled.GetBoolean();
            }
        }
    }

    public static class DiagramRenderer
    {
        /// <summary>
        /// Draws the visible widgets' boxes (filled with their fill colour) inside area to a PNG
        /// whose longest side is at most maxDimension.
        /// </summary>
        public static byte[] RenderPng(Rect area, IEnumerable<DiagramObject> widgets, int maxDimension)
        {
            float scale = (float)Math.Min(1.0, maxDimension / Math.Max(1.0, Math.Max(area.Width, area.Height)));
            var info = new SKImageInfo(Math.Max(1, (int)(area.Width * scale)), Math.Max(1, (int)(area.Height * scale)));
            using var surface = SKSurface.Create(info);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            canvas.Translate(-(float)area.X, -(float)area.Y);
            using var fill = new SKPaint { Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Gray };
            foreach (var widget in widgets.Where(w => w.Visible))
            {
                var rect = SKRect.Create((float)widget.Rect.X, (float)widget.Rect.Y, (float)widget.Rect.Width, (float)widget.Rect.Height);
                var color = widget.Chain?.FillProp?.Value?.Color;
                if (color != null)
                {
                    fill.Color = new SKColor(color.Value.R, color.Value.G, color.Value.B, color.Value.A);
                    canvas.DrawRect(rect, fill);
                }
                canvas.DrawRect(rect, stroke);
            }
            using var image = surface.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }
    }
}
