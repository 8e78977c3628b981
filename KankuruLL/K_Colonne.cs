namespace KankuruLL
{
    /// <summary>
    /// Colonne d'une table.
    /// </summary>
    public class K_Colonne
    {
        public string Nom { get; set; }
        /// <summary>
        /// Type SQL avec sa longueur ou sa précision, ex "nvarchar(50)"
        /// </summary>
        internal string Type { get; set; }
        internal bool IsNullable { get; set; }
        internal bool IsIdentity { get; set; }
        internal bool IsCalculee { get; set; }
        internal bool IsClePrimaire { get; set; }

        /// <summary>
        /// Type affiché juste après le nom, ex " (int, not null)"
        /// </summary>
        public string TypeLit
        {
            get { return " (" + Type + ", " + (IsNullable ? "null" : "not null") + ")"; }
        }

        /// <summary>
        /// Ni identité, ni calculée, ni timestamp : la colonne reçoit une valeur à l'insertion et à la mise à jour
        /// </summary>
        internal bool IsModifiable
        {
            get { return !IsIdentity && !IsCalculee && Type != "timestamp"; }
        }

        /// <summary>
        /// Texte du type depuis sys.columns : longueur en octets (-1 = max), précision et échelle
        /// </summary>
        internal static string TypeSql(string type, int longueur, int precision, int echelle)
        {
            switch (type)
            {
                case "varchar":
                case "char":
                case "varbinary":
                case "binary":
                    return type + "(" + (longueur == -1 ? "max" : longueur.ToString()) + ")";
                case "nvarchar":
                case "nchar":
                    return type + "(" + (longueur == -1 ? "max" : (longueur / 2).ToString()) + ")";
                case "decimal":
                case "numeric":
                    return type + "(" + precision + "," + echelle + ")";
                case "datetime2":
                case "time":
                case "datetimeoffset":
                    return type + "(" + echelle + ")";
                default:
                    return type;
            }
        }
    }
}
