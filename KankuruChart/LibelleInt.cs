/*
 * Pairs a label string with an integer value, like LibelleDecimal.
 */
namespace KankuruChart
{
    public class LibelleInt
    {
        public string libelle { get; set; }
        public int valeur { get; set; }
    }
}
