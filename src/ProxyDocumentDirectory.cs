using System.Net.Http;
using System.Text.Json;

using Quaratia.McpServer.Dto;
using Quaratia.McpServer.Hosting;


namespace Quaratia.McpServer
{
	/// <summary>
	/// <see cref="IDocumentDirectory"/> implementation that owns no document state: every call is
	/// forwarded over loopback HTTP to the <c>/docapi/*</c> endpoints of the open document instances.
	/// </summary>
	public class ProxyDocumentDirectory : IDocumentDirectory
	{
		/// <summary>
		/// One client serves every request; a request that runs longer than 60 seconds is
		/// cancelled.
		/// </summary>
		private readonly HttpClient _Http = new() { Timeout = TimeSpan.FromSeconds(60) };

		// listing refreshes the cache wholesale and document ops look in the cache first,
		// only re-discovering for ids they don't contain
		private volatile IReadOnlyList<DocApiInstance> _Cached = new List<DocApiInstance>();

		/// <summary>
		/// Supplied by the host; called on each listing, on each 'active' lookup, on cache misses
		/// and after connection failures.
		/// </summary>
		private readonly Func<IReadOnlyList<DocApiInstance>> _Discover;


		public ProxyDocumentDirectory( Func<IReadOnlyList<DocApiInstance>> discover )
		{
			_Discover = discover;
		}


		/// <summary>
		/// The discovery result is stored in the cache before it is projected, so ids returned here
		/// resolve later without rediscovering.
		/// </summary>
		public IReadOnlyList<DocumentInfoDto> ListDocuments()
			=> ( _Cached = _Discover() ).Select( instance => new DocumentInfoDto
			{
				DocumentId = instance.DocToken,
				FileName = instance.FileName,
				FilePath = instance.FilePath,
				IsActive = instance.IsActive
			} ).ToList();


		/// <summary>
		/// 'active' always rediscovers and prefers the instance flagged active, falling back to the
		/// first one. Other ids are looked up in the cache first; a miss triggers one rediscovery
		/// and retry before the error is thrown.
		/// </summary>
		private DocApiInstance Resolve( string documentId )
		{
			if( documentId == DocumentIds.ACTIVE )
			{
				_Cached = _Discover();
				var active = _Cached.FirstOrDefault( i => i.IsActive ) ?? _Cached.FirstOrDefault();
				return active ?? throw new McpToolException( "No documents are open." );
			}

			var instance = _Cached.FirstOrDefault( i => i.DocToken == documentId );
			if( instance == null )
			{
				_Cached = _Discover();
				instance = _Cached.FirstOrDefault( i => i.DocToken == documentId );
			}

			return instance ?? throw new McpToolException( "No open document with id '" + documentId + "'. Call list_documents for current ids, or use 'active'." );
		}


		private string Url( DocApiInstance instance, string route, params ( string Name, string Value )[] query )
		{
			string queryString = string.Join( "&",
				query.Where( q => !string.IsNullOrEmpty( q.Value ) ).Select( q => q.Name + "=" + Uri.EscapeDataString( q.Value ) ) );
			return $"http://127.0.0.1:{instance.Port}{route}{( queryString.Length > 0 ? "?" + queryString : "" )}";
		}


		/// <summary>
		/// The JSON path reuses the byte fetch and decodes the body as UTF-8 before deserializing.
		/// </summary>
		private T GetJson<T>( string documentId, string route, params ( string Name, string Value )[] query )
			=> McpJson.Deserialize<T>( GetString( documentId, route, query ) );

		private string GetString( string documentId, string route, ( string Name, string Value )[] query )
		{
			var payload = Get( documentId, route, query );
			return System.Text.Encoding.UTF8.GetString( payload.Data );
		}

		/// <summary>
		/// Blocks on the async calls, so every public query is synchronous.
		/// </summary>
		private ImagePayload Get( string documentId, string route, params ( string Name, string Value )[] query )
		{
			var instance = Resolve( documentId );
			HttpResponseMessage response;
			try
			{
				response = _Http.GetAsync( Url( instance, route, query ) ).GetAwaiter().GetResult();
			}
			catch( HttpRequestException )
			{
				// a cached token whose listener is gone: re-discover once so ids stay self-healing
				_Cached = _Discover();
				throw new McpToolException( $"Document '{documentId}' is no longer reachable. Call list_documents for current ids." );
			}

			// The response is disposed once its body and headers have been read.
			using( response )
			{
				byte[] data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
				// The body is read before the status check so that the error text can be reported.
				if( !response.IsSuccessStatusCode )
				{
					// error replies carry a plain-text reason
					throw new McpToolException( System.Text.Encoding.UTF8.GetString( data ) );
				}

				string description = null;
				if( response.Headers.TryGetValues( DocApiRoutes.IMAGE_DESCRIPTION_HEADER, out var values ) )
				{
					string value = values.FirstOrDefault();
					if( !string.IsNullOrEmpty( value ) )
					{
						// The caption header value is percent-decoded, so it may carry characters
						// that headers cannot hold raw.
						description = Uri.UnescapeDataString( value );
					}
				}

				return new ImagePayload
				{
					Data = data,
					MimeType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
					Description = description
				};
			}
		}


		public SitemapDto GetSitemap( string documentId )
			=> GetJson<SitemapDto>( documentId, DocApiRoutes.SITEMAP );

		public ComponentsDto ListComponents( string documentId )
			=> GetJson<ComponentsDto>( documentId, DocApiRoutes.COMPONENTS );

		public DiagramDto GetPage( string documentId, Guid pageId, int? maxDepth, bool includeStyle )
			=> GetDiagram( documentId, pageId, null, maxDepth, includeStyle );

		/// <summary>
		/// Null diagramId and maxDepth are dropped from the query; includeStyle is sent only when
		/// true.
		/// </summary>
		public DiagramDto GetDiagram( string documentId, Guid packageId, Guid? diagramId, int? maxDepth, bool includeStyle )
			=> GetJson<DiagramDto>( documentId, DocApiRoutes.DIAGRAM,
				( "packageId", packageId.ToString() ),
				( "diagramId", diagramId?.ToString() ),
				( "maxDepth", maxDepth?.ToString() ),
				( "includeStyle", includeStyle ? "true" : null ) );

		public InteractionsDto GetInteractions( string documentId, Guid packageId, string widgetPath )
			=> GetJson<InteractionsDto>( documentId, DocApiRoutes.INTERACTIONS,
				( "packageId", packageId.ToString() ),
				( "widgetPath", widgetPath ) );

		public AnnotationsDto GetAnnotations( string documentId, Guid? pageId )
			=> GetJson<AnnotationsDto>( documentId, DocApiRoutes.ANNOTATIONS,
				( "pageId", pageId?.ToString() ) );

		public ImagePayload GetWidgetImage( string documentId, Guid packageId, string widgetPath, Guid? diagramId )
			=> Get( documentId, DocApiRoutes.WIDGET_IMAGE,
				( "packageId", packageId.ToString() ),
				( "widgetPath", widgetPath ),
				( "diagramId", diagramId?.ToString() ) );

		/// <summary>
		/// A null or empty widget list is omitted, so the whole diagram is rendered; otherwise the
		/// ids are comma-joined. maxDimension is always sent.
		/// </summary>
		public ImagePayload GetScreenshot( string documentId, Guid packageId, Guid? diagramId, IReadOnlyList<Guid> widgetIds, int maxDimension )
			=> Get( documentId, DocApiRoutes.SCREENSHOT,
				( "packageId", packageId.ToString() ),
				( "diagramId", diagramId?.ToString() ),
				( "widgetIds", ( widgetIds == null || widgetIds.Count == 0 ) ? null : string.Join( ",", widgetIds ) ),
				( "maxDimension", maxDimension.ToString() ) );

		public SelectionDto GetSelection( string documentId )
			=> GetJson<SelectionDto>( documentId, DocApiRoutes.SELECTION );
	}
}
