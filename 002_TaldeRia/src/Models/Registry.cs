/*
 * One stored setting: owner, key and value, with its row ID.
 */
namespace TaldeRia.Models
{
	internal class Registry
	{
		public int ID_Registry { get; set; }
		public string Vlastnik { get; set; }
		public string Klic { get; set; }
		public string Hodnota { get; set; }
	}
}
