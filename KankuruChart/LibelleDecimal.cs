/*
 * Pairs a label string with a decimal value.
 */
namespace KankuruChart
{
    public class LibelleDecimal
    {
        public string libelle { get; set; }
        public decimal valeur { get; set; }
    }
}
