/*
 * Discogs release-list pieces: pagination, per-user wantlist and collection flags, and community
 * counts. Every value-type property is nullable, so an absent field stays null instead of zero or
 * false.
 */
namespace RenreNor.Utils.Classes.RenreNor.Utils.Classes.DiscoGS1
{
    public class Pagination
    {
        public int? page { get; set; }
        public int? pages { get; set; }
        public int? per_page { get; set; }
        public int? items { get; set; }
        public Urls urls { get; set; }
    }

    /// <summary>
    /// Urls has no members, so any URL data given for it is not kept.
    /// </summary>
    public class Urls
    {
    }

    public class User_Data
    {
        public bool? in_wantlist { get; set; }
        public bool? in_collection { get; set; }
    }

    public class Community
    {
        public int? want { get; set; }
        public int? have { get; set; }
    }
}
