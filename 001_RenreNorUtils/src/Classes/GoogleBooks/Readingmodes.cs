/*
 * Property-only classes for parts of a Google Books volume record: reading modes, dimensions,
 * panelization flags and EPUB and PDF availability.
 */
namespace RenreNor.Utils.Classes.GoogleBooks
{
    public class Readingmodes
    {
        public bool text { get; set; }
        public bool image { get; set; }
    }

    public class Dimensions
    {
        /// <summary>
        /// The height is a string, not a number, so callers must parse any numeric value
        /// themselves.
        /// </summary>
        public string height { get; set; }
    }

    public class Panelizationsummary
    {
        public bool containsEpubBubbles { get; set; }
        public bool containsImageBubbles { get; set; }
    }

    public class Epub
    {
        public bool isAvailable { get; set; }
    }

    public class Pdf
    {
        public bool isAvailable { get; set; }
    }
}
