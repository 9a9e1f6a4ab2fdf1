/*
 * Answers doc-API queries about the document open in one editor window. Each public method finds a
 * package by id, optionally narrows it to a panel state through ResolveDiagram and to a widget
 * through FindWidget, then passes the result to a mapper or the renderer. Each DTO is stamped with
 * this directory's own id and the window's file name. The documentId argument is not read by any
 * method here, so every answer describes the window's single document. A failed lookup ends the
 * call with an McpToolException that carries a message for the client.
 */
using Microsoft.AspNetCore.StaticFiles;

using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.Editor;
using Quaratia.McpServer.Dto;
using Quaratia.McpServer.Mapping;
using Quaratia.Platform.Drawing;


namespace Quaratia.McpServer
{
	/// <summary>
	/// <see cref="IDocumentDirectory"/> over the document open in this editor instance; what
	/// DocApiHost serves. Results are mapped from the document model by the mappers in Mapping.
	/// </summary>
	public class LocalDocumentDirectory : IDocumentDirectory
	{
		/// <summary>
		/// Maps a file extension to a MIME type; GetWidgetImage asks it about a made-up file name
		/// built from the image's extension.
		/// </summary>
		private static readonly FileExtensionContentTypeProvider CONTENT_TYPES = new();

		private readonly EditorWindow _Window;

		/// <summary>
		/// The id this directory gives its open document, for the lifetime of the instance.
		/// </summary>
		private readonly string _DocumentId = Guid.NewGuid().ToString( "N" );


		public LocalDocumentDirectory( EditorWindow window )
		{
			_Window = window;
		}


		private DesignDocument Document => _Window.Document;

		private string FileName => Path.GetFileName( _Window.FilePath );


		public IReadOnlyList<DocumentInfoDto> ListDocuments()
			=> new List<DocumentInfoDto>
			{
				new() { DocumentId = _DocumentId, FileName = FileName, FilePath = _Window.FilePath, IsActive = _Window.IsActive }
			};

		public SitemapDto GetSitemap( string documentId )
			=> new() { DocumentId = _DocumentId, FileName = FileName, Pages = SitemapMapper.MapSitemap( Document ) };

		public ComponentsDto ListComponents( string documentId )
			=> new() { DocumentId = _DocumentId, FileName = FileName, Components = SitemapMapper.MapComponents( Document ) };


		/// <summary>
		/// Does a linear search, so the first package with a matching id wins. It throws instead of
		/// returning null, which lets callers dereference the result directly.
		/// </summary>
		private PageFragment Package( Guid packageId )
			=> Document.Packages.FirstOrDefault( p => p.PackageId == packageId )
				?? throw new McpToolException( $"No page or component with id '{packageId}'." );

		/// <summary>
		/// Visits every node below the root of the component tree. A node counts only when
		/// GetObjectFromNode yields a Master, so a node that also has a Folder is read as a folder.
		/// </summary>
		private bool IsComponent( Guid packageId )
			=> Descendants( Document.MasterMap.Tree ).Any( node => Document.MasterMap.GetObjectFromNode( node ) is Master master && master.PackageId == packageId );

		/// <summary>
		/// Pre-order walk that leaves out the starting node: a root with children A (which holds B)
		/// and C yields A, B, C.
		/// </summary>
		private static IEnumerable<Node> Descendants( Node node )
			=> node.Children.SelectMany( child => Descendants( child ).Prepend( child ) );

		/// <summary>
		/// The panel states (and repeater items) of a diagram, those nested in other states included.
		/// </summary>
		private static IEnumerable<PageFragment> States( Diagram diagram )
			=> diagram.DiagramObjects.OfType<ISubDiagramParent>().SelectMany( parent => parent.SubDiagrams )
				.SelectMany( state => state.Diagram == null ? new[] { state } : States( state.Diagram ).Prepend( state ) );

		/// <summary>
		/// The package's main diagram, or with diagramId the state whose PackageId that is.
		/// </summary>
		private Diagram ResolveDiagram( Guid packageId, Guid? diagramId )
		{
			var package = Package( packageId );
			// diagramId is compared with a state's PackageId, not with a widget id; states nested
			// in other states are searched too.
			if( diagramId == null )
			{
				return package.Diagram;
			}
			// States without a Diagram are skipped, so an id that names one of them gets the same
			// error as an unknown id.
			return States( package.Diagram ).FirstOrDefault( state => state.PackageId == diagramId && state.Diagram != null )?.Diagram
				?? throw new McpToolException( $"No diagram with id '{diagramId}' in '{package.Name}'." );
		}

		/// <summary>
		/// A widget of the diagram or of any of its states.
		/// </summary>
		private static DiagramObject FindWidget( Diagram diagram, Guid widgetId )
			=> diagram.DiagramObjects.Concat( States( diagram ).Where( state => state.Diagram != null ).SelectMany( state => state.Diagram.DiagramObjects ) )
				.FirstOrDefault( widget => widget.UniqueIdentifier == widgetId )
				?? throw new McpToolException( $"No widget with id '{widgetId}'." );

		/// <summary>
		/// Follows an rdoId/.../widgetId path: each leading id is a component instance, and the
		/// rest of the path is looked up inside its component.
		/// </summary>
		private DiagramObject FindWidget( Diagram diagram, string widgetPath )
		{
			DiagramObject widget = null;
			// For "r1/w2", r1 is looked up in the diagram. Because a widget has now been found,
			// the w2 step requires r1 to be a component instance, switches to its component's main
			// diagram, and looks w2 up there. A single id is a plain lookup.
			foreach( string part in widgetPath.Split( '/' ) )
			{
				if( widget != null )
				{
					// The previous widget is checked before the next part is parsed, so only the
					// last id may name an ordinary widget.
					if( widget is not ReferenceDiagramObject instance )
					{
						throw new McpToolException( $"'{widget.UniqueIdentifier}' in widgetPath '{widgetPath}' is not a component instance." );
					}
					diagram = Package( instance.ReferredPackageId ).Diagram;
				}
				if( !Guid.TryParse( part, out Guid widgetId ) )
				{
					throw new McpToolException( $"'{part}' in widgetPath '{widgetPath}' is not a valid widget id (expected a GUID)." );
				}
				widget = FindWidget( diagram, widgetId );
			}
			return widget;
		}


		public DiagramDto GetPage( string documentId, Guid pageId, int? maxDepth, bool includeStyle )
			=> GetDiagram( documentId, pageId, null, maxDepth, includeStyle );

		public DiagramDto GetDiagram( string documentId, Guid packageId, Guid? diagramId, int? maxDepth, bool includeStyle )
		{
			var diagram = ResolveDiagram( packageId, diagramId );
			// A diagramId always makes the result a "state"; otherwise the component tree decides
			// between "component" and "page".
			string type = diagramId != null ? "state" : IsComponent( packageId ) ? "component" : "page";
			// A missing maxDepth is passed on as int.MaxValue.
			var dto = new WidgetTreeMapper( packageId, new WidgetTreeMapperOptions { MaxDepth = maxDepth ?? int.MaxValue, IncludeStyle = includeStyle } )
				.Map( diagram, type, diagramId );
			dto.DocumentId = _DocumentId;
			dto.FileName = FileName;
			return dto;
		}

		public InteractionsDto GetInteractions( string documentId, Guid packageId, string widgetPath )
		{
			var package = Package( packageId );
			// An empty path returns the package's own interactions; a path is searched from the
			// package's main diagram and its states.
			var widget = string.IsNullOrEmpty( widgetPath ) ? null : FindWidget( package.Diagram, widgetPath );
			return new InteractionsDto
			{
				DocumentId = _DocumentId,
				FileName = FileName,
				PackageId = packageId.ToString(),
				WidgetId = widget?.UniqueIdentifier.ToString(),
				Events = InteractionMapper.Map( widget == null ? package.IxMap : widget.IxMap )
			};
		}

		public AnnotationsDto GetAnnotations( string documentId, Guid? pageId )
		{
			// Without pageId only the document's fields are filled in; the note lists stay null,
			// and McpJson leaves null members out.
			var package = pageId == null ? null : Package( pageId.Value );
			return new AnnotationsDto
			{
				DocumentId = _DocumentId,
				FileName = FileName,
				PageId = pageId?.ToString(),
				Fields = AnnotationMapper.MapFields( Document ),
				PageNotes = package == null ? null : AnnotationMapper.MapPageNotes( package ),
				WidgetNotes = package?.Diagram == null ? null : AnnotationMapper.MapWidgetNotes( package.Diagram )
			};
		}

		public ImagePayload GetWidgetImage( string documentId, Guid packageId, string widgetPath, Guid? diagramId )
		{
			var diagram = ResolveDiagram( packageId, diagramId );
			ImageRef image;
			string subject;
			if( string.IsNullOrEmpty( widgetPath ) )
			{
				image = diagram.BackImageOrParentChain?.Image;
				subject = $"background of '{diagram.Name}'";
			}
			else
			{
				var widget = FindWidget( diagram, widgetPath );
				image = ( widget as TextRectObject )?.Image;
				subject = $"widget '{( string.IsNullOrEmpty( widget.Name ) ? widget.UniqueIdentifier.ToString() : widget.Name )}'";
			}
			// IsEmpty also covers a null reference, so a widget that is not a TextRectObject, a
			// diagram without a background and a hash missing from the window's image store all
			// end in the same "has no image" error.
			byte[] data = image.IsEmpty() ? null : _Window.GetImageBytes( image.ImageHash );
			if( data == null )
			{
				throw new McpToolException( $"The {subject} has no image." );
			}
			// Extension "png" becomes "image.png", which maps to image/png; an extension the
			// provider doesn't know falls back to the generic type below.
			if( !CONTENT_TYPES.TryGetContentType( "image." + image.ExtensionEnsured, out string mimeType ) )
			{
				mimeType = "application/octet-stream";
			}
			return new ImagePayload { Data = data, MimeType = mimeType, Description = $"Image of the {subject} ({image.ExtensionEnsured}, {data.Length} bytes)." };
		}

		public ImagePayload GetScreenshot( string documentId, Guid packageId, Guid? diagramId, IReadOnlyList<Guid> widgetIds, int maxDimension )
		{
			var diagram = ResolveDiagram( packageId, diagramId );
			// Ids are looked up in the diagram and its states. A null list means the whole
			// diagram: its Bounds as the area and all of its DiagramObjects.
			var widgets = widgetIds?.Select( id => FindWidget( diagram, id ) ).ToList();
			var area = widgets == null ? diagram.Bounds : Union( widgets.Select( widget => widget.Rect ) );
			byte[] png = DiagramRenderer.RenderPng( area, widgets ?? diagram.DiagramObjects, maxDimension );
			string what = widgets == null ? $"'{diagram.Name}'" : $"{widgets.Count} widget(s) of '{diagram.Name}'";
			return new ImagePayload { Data = png, MimeType = "image/png", Description = $"Screenshot of {what}." };
		}

		private static Rect Union( IEnumerable<Rect> rects )
		{
			// Bounding box of all rects. For (10,20,30,40) and (50,5,10,10): left 10, top 5, width
			// max(40,60)−10 = 50, height max(60,15)−5 = 55.
			double left = rects.Min( r => r.X ), top = rects.Min( r => r.Y );
			return new Rect
			{
				X = left,
				Y = top,
				Width = rects.Max( r => r.X + r.Width ) - left,
				Height = rects.Max( r => r.Y + r.Height ) - top
			};
		}

		public SelectionDto GetSelection( string documentId )
		{
			// Reads the package open in the window rather than one given by the caller. Every
			// selected id must resolve, or the whole call fails with the lookup error.
			var diagram = Package( _Window.OpenPackageId ).Diagram;
			var mapper = new WidgetTreeMapper( _Window.OpenPackageId );
			return new SelectionDto
			{
				DocumentId = _DocumentId,
				FileName = FileName,
				PackageId = _Window.OpenPackageId.ToString(),
				Widgets = _Window.SelectedIds.Select( id => mapper.MapSingle( FindWidget( diagram, id ) ) ).ToList()
			};
		}
	}
}
