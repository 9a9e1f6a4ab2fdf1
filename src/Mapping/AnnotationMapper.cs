/*
 * Converts a document's note field definitions and the notes on one page into DTOs. MapFields
 * reads the property keys of the widget and page field sets. MapPageNotes takes the page's own
 * annotation, while MapWidgetNotes walks the page diagram and then, recursively, the page-fragment
 * sub-diagrams of any object implementing ISubDiagramParent, appending everything to one shared
 * list. Each annotation passes through MapAnnotation, which turns its filled properties into a
 * name-to-text dictionary.
 */
using Quaratia.DocumentModel;
using Quaratia.McpServer.Dto;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;


namespace Quaratia.McpServer.Mapping
{
	public static class AnnotationMapper
	{
		/// <summary>
		/// A missing field set yields an empty list rather than null, so both Widget and Page are
		/// always set.
		/// </summary>
		public static AnnotationFieldsDto MapFields( PersistableDocument document )
		{
			return new AnnotationFieldsDto
			{
				Widget = MapFieldKey( document.DiagramObjectAnnotationFieldSet?.PropertyKey ),
				Page = MapFieldKey( document.PageFragmentAnnotationFieldSet?.PropertyKey )
			};
		}

		/// <summary>
		/// Produces one entry per property name, with the id in its string form; a null key gives
		/// an empty list.
		/// </summary>
		private static List<AnnotationFieldDto> MapFieldKey( DocumentPropertyKey key )
		{
			if( key == null )
			{
				return new List<AnnotationFieldDto>();
			}

			return key.PropertyNames.Select( name => new AnnotationFieldDto
			{
				Id = name.PropertyNameId.ToString(),
				Name = name.Name
			} ).ToList();
		}


		/// <summary>
		/// Yields zero or one note; the page's own note has no widget id and no footnote.
		/// </summary>
		public static List<AnnotationDto> MapPageNotes( PageFragment pageFragment )
		{
			var notes = new List<AnnotationDto>();
			var annotation = pageFragment.Annotation;
			if( annotation != null && !annotation.IsEmpty )
			{
				notes.Add( MapAnnotation( annotation, widgetId: null, footnote: null ) );
			}
			return notes;
		}

		public static List<AnnotationDto> MapWidgetNotes( Diagram rootDiagram )
		{
			var notes = new List<AnnotationDto>();
			CollectWidgetNotes( rootDiagram, notes );
			return notes;
		}

		/// <summary>
		/// Depth-first: a diagram's own notes are appended before those of any nested sub-diagram,
		/// so list order follows the nesting.
		/// </summary>
		private static void CollectWidgetNotes( Diagram diagram, List<AnnotationDto> notes )
		{
			// annotations recorded in the diagram's annotation tree carry the id of their owning widget
			var annTree = diagram.AnnTree;
			if( annTree != null )
			{
				// Annotations with an empty owner id or no content are skipped, so every widget
				// note carries a non-empty widget id.
				foreach( var ann in annTree.AllAnnotations.Where( a => a.OwnerId != Guid.Empty && !a.IsEmpty ) )
				{
					notes.Add( MapAnnotation( ann, ann.OwnerId.ToString(), annTree.GetFootnote( ann ) ) );
				}
			}

			// panel states etc. carry their own diagram and annotation tree
			foreach( var diagramObject in diagram.DiagramObjects )
			{
				if( diagramObject is ISubDiagramParent subDiagramParent )
				{
					foreach( var subDiagram in subDiagramParent.SubDiagrams )
					{
						// Only page-fragment sub-diagrams that have a diagram are descended into;
						// other sub-diagram kinds are ignored.
						if( subDiagram is PageFragment pageFragment && pageFragment.Diagram != null )
						{
							CollectWidgetNotes( pageFragment.Diagram, notes );
						}
					}
				}
			}
		}

		/// <summary>
		/// Values are keyed by the field's display name, so two fields sharing a name keep only the
		/// later value. Empty properties are left out, and a null key gives an empty dictionary.
		/// </summary>
		private static AnnotationDto MapAnnotation( Annotation ann, string widgetId, string footnote )
		{
			var values = new Dictionary<string, string>();
			var key = ann.EffectivePropertyKey;
			if( key != null )
			{
				foreach( var name in key.PropertyNames )
				{
					if( !ann.IsPropertyEmpty( name.PropertyNameId ) )
					{
						values[ name.Name ] = ann.GetPropertyValue( name.PropertyNameId ).Text;
					}
				}
			}

			return new AnnotationDto
			{
				Id = ann.UniqueIdentifier.ToString(),
				WidgetId = widgetId,
				Footnote = footnote,
				Values = values
			};
		}
	}
}
