using System.Data;
using KankuruLL;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Aides SMO au niveau d'une table.
    /// </summary>
    public static class KTable
    {
        /// <summary>
        /// Comparaison rapide des données : vrai si les deux tables ont le même nombre de lignes et la même
        /// somme de contrôle (BINARY_CHECKSUM ignore les colonnes non comparables : text, ntext, image, xml)
        /// </summary>
        public static bool CompareDataLight(Table t1, Table t2)
        {
            return Signature(t1) == Signature(t2);
        }

        private static string Signature(Table t)
        {
            DataRow r = t.Parent.ExecuteWithResults(RequeteSignature(t.Schema, t.Name)).Tables[0].Rows[0];
            return r[0] + "/" + r[1];
        }

        internal static string RequeteSignature(string schema, string table)
        {
            return "SELECT COUNT_BIG(*), CHECKSUM_AGG(BINARY_CHECKSUM(*)) FROM " + ToolBox.Crochets(schema) + "." + ToolBox.Crochets(table);
        }
    }
}
