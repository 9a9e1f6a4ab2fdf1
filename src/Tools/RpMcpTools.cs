/*
 * Exposes the directory queries as MCP tools. Each tool parses its string ids into Guids, calls
 * the directory inside Run, and returns either serialized JSON text or, for images, a
 * CallToolResult built by ToImageResult. Run turns McpToolException into McpException so the
 * message reaches the client as a tool error, while id parse failures throw McpException directly.
 * The Description texts are sent to the client as tool and parameter descriptions, and they direct
 * how calls chain: sitemap to page to diagram, and selection to screenshot.
 */
using System.ComponentModel;

using Quaratia.McpServer.Dto;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;


namespace Quaratia.McpServer.Tools
{
	/// <summary>
	/// The read-only MCP tool surface over an <see cref="IDocumentDirectory"/>.
	/// </summary>
	[McpServerToolType]
	[System.Reflection.Obfuscation( Exclude = true, Feature = "renaming" )]
	public class RpMcpTools
	{
		/// <summary>
		/// Shared by every documentId parameter. The 'active' resolution it promises is carried out
		/// by the directory implementation, not by this class.
		/// </summary>
		private const string DOC_ID_DESC = "Document id from list_documents, or 'active' for the document the user most recently worked in (resolved at call time). If the user hasn't named a document, use 'active'; if multiple documents are open and the request is ambiguous, ask the user which document they mean. Responses echo the resolved documentId and fileName so you can confirm the right document was addressed.";

		/// <summary>
		/// Appended to both image tool descriptions; the leading space separates it from the
		/// preceding sentence.
		/// </summary>
		private const string IMAGE_RESULT_DESC = " Returns a text caption plus the image. Some chat clients don't display tool-result images to the user (the image may be hidden inside the collapsed tool-call entry, or not shown at all) even though you can see it; if the user says they can't see the image, briefly describe what it shows and suggest expanding this tool call in the chat transcript if the client supports that.";


		/// <summary>
		/// Every tool delegates here; this class holds no document state.
		/// </summary>
		private readonly IDocumentDirectory _Directory;

		public RpMcpTools( IDocumentDirectory directory )
		{
			_Directory = directory;
		}


		/// <summary>
		/// Only McpToolException is translated. McpException raised by id parsing inside the
		/// lambda, and any other exception, propagate unchanged.
		/// </summary>
		private static T Run<T>( Func<T> func )
		{
			try
			{
				return func();
			}
			catch( McpToolException ex )
			{
				throw new McpException( ex.Message );
			}
		}

		/// <summary>
		/// Example: "abc" passed as pageId fails with "'abc' is not a valid pageId (expected a
		/// GUID)."
		/// </summary>
		private static Guid ParseId( string value, string paramName )
		{
			if( !Guid.TryParse( value, out var id ) )
			{
				throw new McpException( $"'{value}' is not a valid {paramName} (expected a GUID)." );
			}
			return id;
		}

		/// <summary>
		/// A null or empty value means "omit" and maps to null; any other text must parse as a
		/// GUID.
		/// </summary>
		private static Guid? ParseOptionalId( string value, string paramName )
			=> string.IsNullOrEmpty( value ) ? null : ParseId( value, paramName );


		[McpServerTool( Name = "list_documents" )]
		[Description( "Lists the documents currently open in Quaratia RP. Returns documentId (needed by every other tool), file name/path, and isActive marking the document the user most recently worked in. When the user hasn't named a document, prefer passing 'active' as documentId to other tools instead of an id from this snapshot; when multiple documents are open and the request is ambiguous, ask the user which one they mean." )]
		public string ListDocuments()
			=> Run( () => McpJson.Serialize( _Directory.ListDocuments() ) );


		[McpServerTool( Name = "get_sitemap" )]
		[Description( "Returns the page tree (sitemap) of a document, including folders. Page nodes carry the pageId used by get_page, get_interactions and get_annotations." )]
		public string GetSitemap(
			[Description( DOC_ID_DESC )]
			string documentId )
			=> Run( () => McpJson.Serialize( _Directory.GetSitemap( documentId ) ) );


		[McpServerTool( Name = "list_components" )]
		[Description( "Returns the tree of components (also called masters) in a document, including folders. Component nodes carry the componentId referenced by component instances on pages; fetch a component's contents with get_diagram." )]
		public string ListComponents(
			[Description( DOC_ID_DESC )]
			string documentId )
			=> Run( () => McpJson.Serialize( _Directory.ListComponents( documentId ) ) );


		[McpServerTool( Name = "get_page" )]
		[Description( "Returns a page's widget tree: ids, types, names, bounds, text, visibility, note/interaction flags. Component instances expose componentId without inlining the component; dynamic panels and repeaters expose their states as {packageId, diagramId} addresses for get_diagram. If the result is marked truncated, drill down using maxDepth and get_diagram." )]
		public string GetPage(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Page id from get_sitemap." )]
			string pageId,
			[Description( "Maximum tree depth to return; omit for the full tree." )]
			int? maxDepth = null,
			[Description( "Include a style summary (font, fill) per widget." )]
			bool includeStyle = false )
			=> Run( () => McpJson.Serialize( _Directory.GetPage( documentId, ParseId( pageId, "pageId" ), maxDepth, includeStyle ) ) );


		[McpServerTool( Name = "get_diagram" )]
		[Description( "Returns the widget tree of a component (master) or of a sub-diagram such as a dynamic panel state or repeater item. Address components by packageId alone (from list_components or a widget's componentId); address sub-diagrams by packageId plus the diagramId from a widget's states list." )]
		public string GetDiagram(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Package id of the owning page or component." )]
			string packageId,
			[Description( "Sub-diagram id (e.g. a panel state); omit for the package's root diagram." )]
			string diagramId = null,
			[Description( "Maximum tree depth to return; omit for the full tree." )]
			int? maxDepth = null,
			[Description( "Include a style summary (font, fill) per widget." )]
			bool includeStyle = false )
			=> Run( () => McpJson.Serialize( _Directory.GetDiagram( documentId, ParseId( packageId, "packageId" ), ParseOptionalId( diagramId, "diagramId" ), maxDepth, includeStyle ) ) );


		[McpServerTool( Name = "get_interactions" )]
		[Description( "Returns the interactions (event -> case -> action) of a page, component, or a single widget as structured JSON. Omit widgetPath for page/component-level interactions." )]
		public string GetInteractions(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Package id of the page or component." )]
			string packageId,
			[Description( "Widget id, or an rdoId1/rdoId2/widgetId path to address a widget inside nested component instances. Omit for page-level interactions." )]
			string widgetPath = null )
			=> Run( () => McpJson.Serialize( _Directory.GetInteractions( documentId, ParseId( packageId, "packageId" ), widgetPath ) ) );


		[McpServerTool( Name = "get_annotations" )]
		[Description( "Returns annotation (note) data: the document's note field definitions, and — when pageId is given — the page notes and all widget notes on that page including those inside panel states, with footnote numbers." )]
		public string GetAnnotations(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Page or component package id; omit to get only the field definitions." )]
			string pageId = null )
			=> Run( () => McpJson.Serialize( _Directory.GetAnnotations( documentId, ParseOptionalId( pageId, "pageId" ) ) ) );


		[McpServerTool( Name = "get_widget_image" )]
		[Description( "Returns the raw image of a widget (image widget or image-filled shape) or, when widgetPath is omitted, the background image of the addressed diagram (e.g. a panel state)." + IMAGE_RESULT_DESC )]
		public CallToolResult GetWidgetImage(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Package id of the owning page or component." )]
			string packageId,
			[Description( "Widget id, or an rdoId1/rdoId2/widgetId path for widgets inside component instances. Omit to get the diagram background image." )]
			string widgetPath = null,
			[Description( "Sub-diagram id when addressing a panel state or repeater item." )]
			string diagramId = null )
			=> Run( () => ToImageResult( _Directory.GetWidgetImage( documentId, ParseId( packageId, "packageId" ), widgetPath, ParseOptionalId( diagramId, "diagramId" ) ) ) );


		[McpServerTool( Name = "get_screenshot" )]
		[Description( "Renders a PNG screenshot of a whole page/component/panel state, or of specific widgets when widgetIds is given (e.g. the ids from get_selection)." + IMAGE_RESULT_DESC )]
		public CallToolResult GetScreenshot(
			[Description( DOC_ID_DESC )]
			string documentId,
			[Description( "Package id of the page or component to render." )]
			string packageId,
			[Description( "Sub-diagram id when rendering a panel state or repeater item." )]
			string diagramId = null,
			[Description( "Widget ids to render instead of the whole diagram." )]
			string[] widgetIds = null,
			[Description( "Longest output side in pixels; larger renders are downscaled. Default 2048." )]
			int maxDimension = 2048 )
			=> Run( () => ToImageResult( _Directory.GetScreenshot( documentId, ParseId( packageId, "packageId" ),
				ParseOptionalId( diagramId, "diagramId" ), widgetIds?.Select( id => ParseId( id, "widgetIds" ) ).ToList(), maxDimension ) ) );


		[McpServerTool( Name = "get_selection" )]
		[Description( "Returns the widgets currently selected in the document's editor, with the packageId of the open page/component. For 'the current selection' use documentId 'active' so the last-worked-in document is resolved at call time. Combine with get_screenshot(widgetIds) to see the selection." )]
		public string GetSelection(
			[Description( DOC_ID_DESC )]
			string documentId )
			=> Run( () => McpJson.Serialize( _Directory.GetSelection( documentId ) ) );


		/// <summary>
		/// The caption text block, when the payload has one, comes before the image block; the
		/// image block is always added.
		/// </summary>
		private static CallToolResult ToImageResult( ImagePayload payload )
		{
			var content = new List<ContentBlock>();
			if( !string.IsNullOrEmpty( payload.Description ) )
			{
				content.Add( new TextContentBlock { Text = payload.Description } );
			}
			content.Add( ImageContentBlock.FromBytes( payload.Data, payload.MimeType ) );
			return new CallToolResult { Content = content };
		}
	}
}
