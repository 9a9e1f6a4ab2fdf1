// Stand-in for the editor's persistence layer: the document's note field sets and the notes
// themselves, as plain data read from a document file. The editor itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public class PersistableDocument
    {
        /// <summary>The note fields of widget notes.</summary>
        public AnnotationFieldSet DiagramObjectAnnotationFieldSet { get; set; }
        /// <summary>The note fields of page notes.</summary>
        public AnnotationFieldSet PageFragmentAnnotationFieldSet { get; set; }
    }

    public class AnnotationFieldSet
    {
        public DocumentPropertyKey PropertyKey { get; set; }
    }

    public class DocumentPropertyKey
    {
        public List<DocumentPropertyName> PropertyNames { get; set; } = new List<DocumentPropertyName>();
    }

    public class DocumentPropertyName
    {
        public Guid PropertyNameId { get; set; }
        public string Name { get; set; }
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext.Annotations
{
    public class Annotation
    {
        public Guid UniqueIdentifier { get; set; }
        /// <summary>The widget the note is on; empty for a page note.</summary>
        public Guid OwnerId { get; set; }
        /// <summary>The text of each note field, by field id.</summary>
        public Dictionary<Guid, string> Values { get; set; } = new Dictionary<Guid, string>();

        /// <summary>The field set that applies to this note, linked when the document is read.</summary>
        [JsonIgnore]
        public DocumentPropertyKey EffectivePropertyKey { get; set; }

        public bool IsEmpty => Values.Keys.All(IsPropertyEmpty);

        public bool IsPropertyEmpty(Guid propertyNameId)
        {
            return !Values.TryGetValue(propertyNameId, out string text) || string.IsNullOrWhiteSpace(text);
        }

        public AnnotationValue GetPropertyValue(Guid propertyNameId)
        {
            return new AnnotationValue { Text = Values.GetValueOrDefault(propertyNameId) };
        }
    }

    public class AnnotationValue
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// The notes of one diagram, in footnote order.
    /// </summary>
    public class AnnTreeMap
    {
        public List<Annotation> AllAnnotations { get; set; } = new List<Annotation>();

        /// <summary>
        /// The note's footnote number within its diagram: its place among the diagram's non-empty
        /// notes, counted from 1.
        /// </summary>
        public string GetFootnote(Annotation annotation)
        {
            return (AllAnnotations.Where(a => !a.IsEmpty).ToList().IndexOf(annotation) + 1).ToString();
        }
    }
}
