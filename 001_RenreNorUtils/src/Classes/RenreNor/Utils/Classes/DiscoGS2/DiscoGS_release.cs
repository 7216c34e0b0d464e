/*
 * Nullable rating statistics and user references for a Discogs release; Submitter and Contributor
 * have the same shape but are separate types.
 */
namespace RenreNor.Utils.Classes.RenreNor.Utils.Classes.DiscoGS2
{
    public class Rating
    {
        public int? count { get; set; }
        public float? average { get; set; }
    }

    public class Submitter
    {
        public string username { get; set; }
        public string resource_url { get; set; }
    }

    public class Contributor
    {
        public string username { get; set; }
        public string resource_url { get; set; }
    }
}
