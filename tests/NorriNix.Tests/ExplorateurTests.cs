using KankuruLL;
using Xunit;

namespace NorriNix.Tests
{
    /// <summary>
    /// Explorateur de serveurs, scripts et outils de l'éditeur SQL (règles sans serveur)
    /// </summary>
    public class ExplorateurTests
    {
        [Fact]
        public void Table_SchemaIsTheTextBeforeTheFirstDot()
        {
            var t = new K_Table("Sales.Order.Archive", "db", "inst", "srv");
            Assert.Equal("Sales", t.Schema);
            Assert.Equal("Order.Archive", t.Nom);
            t = new K_Table("Orders", "db", "inst", "srv");
            Assert.Equal("", t.Schema);
            Assert.Equal("Orders", t.Nom);
        }

        [Theory]
        [InlineData("int", 4, 10, 0, false, " (int, not null)")]
        [InlineData("nvarchar", 100, 0, 0, true, " (nvarchar(50), null)")]
        [InlineData("varbinary", -1, 0, 0, true, " (varbinary(max), null)")]
        [InlineData("decimal", 9, 18, 2, false, " (decimal(18,2), not null)")]
        [InlineData("datetime2", 8, 27, 7, false, " (datetime2(7), not null)")]
        public void Colonne_TypeLitCarriesItsOwnSeparatorAndTheLengthInCharacters(string type, int longueur, int precision, int echelle, bool nullable, string attendu)
        {
            var c = new K_Colonne { Nom = "c", Type = K_Colonne.TypeSql(type, longueur, precision, echelle), IsNullable = nullable };
            Assert.Equal(attendu, c.TypeLit);
        }
    }
}
