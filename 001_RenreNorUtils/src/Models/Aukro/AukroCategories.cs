using System.Collections.Generic;

namespace RenreNor.Utils.Models.Aukro
{
    /// <summary>
    /// Aukro category file (backend-web/api/v2/categories).
    /// </summary>
    public class AukroCategories
    {
        public List<AukroCategory> categories { get; set; }
    }

    public class AukroCategory
    {
        public int id { get; set; }
        public string name { get; set; }
        public int parentCategoryId { get; set; }
        public bool active { get; set; }
        public bool root { get; set; }
        public bool leaf { get; set; }
        // Computed by AukroLib, not read from the file
        public string fullName { get; set; }
        public List<AukroCategory> child { get; set; } = new List<AukroCategory>();
        public string childItems { get; set; }
    }
}
