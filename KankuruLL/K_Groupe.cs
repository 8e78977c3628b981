/*
 * Reads and writes server groups in dbo.k_groupes, with id 0 and NomDefaut answered in code
 * instead of from the table. The constructors fill Id, Name and Couleur from the first matching
 * row; when no row matches, the properties keep their initial values (Id 0, empty strings), so an
 * unknown group ends up with the default group's id. Creer and MettreAJour run their write first
 * and only then copy the values into the object, so a failed write leaves the object as it was.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Groupe de serveurs du repository. Le groupe 0 est le groupe par défaut : il n'est pas stocké
    /// et reçoit les serveurs sans groupe.
    /// </summary>
    public class K_Groupe
    {
        private const string NomDefaut = "Default Group";
        private const string CouleurDefaut = "#FF808080";

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Couleur au format de BrushConverter ("#AARRGGBB")
        /// </summary>
        public string Couleur { get; set; } = string.Empty;

        #region constructeurs
        public K_Groupe()
        {
        }

        public K_Groupe(int id)
        {
            // Id 0 never reaches the repository; its name and colour come from the constants.
            if (id == 0)
                GroupeDefaut();
            else
                Charger(K_Sql.LireRepository("SELECT id, name, couleur FROM dbo.k_groupes WHERE id = @id", K_Sql.Param("@id", id)));
        }

        public K_Groupe(string name)
        {
            if (name == NomDefaut)
                GroupeDefaut();
            else
                Charger(K_Sql.LireRepository("SELECT id, name, couleur FROM dbo.k_groupes WHERE name = @name", K_Sql.Param("@name", name)));
        }

        private void GroupeDefaut()
        {
            Id = 0;
            Name = NomDefaut;
            Couleur = CouleurDefaut;
        }

        private void Charger(DataTable dt)
        {
            // With no row the object keeps its current values instead of throwing.
            if (dt.Rows.Count > 0)
            {
                Id = (int)dt.Rows[0]["id"];
                Name = dt.Rows[0]["name"].ToString();
                Couleur = dt.Rows[0]["couleur"].ToString();
            }
        }
        #endregion

        /// <summary>
        /// Ids des serveurs du groupe
        /// </summary>
        public List<int> ListeDesServeurs(out string msg)
        {
            msg = string.Empty;
            try
            {
                // Filters on the in-memory Id, so a group whose load found nothing lists the
                // servers of group 0.
                return ToolBox.ListeIds("SELECT id FROM dbo.k_serveurs WHERE groupe = @groupe ORDER BY name", K_Sql.Param("@groupe", Id));
            }
            catch (Exception ex)
            {
                // Errors do not propagate: the caller gets an empty list and must check msg to
                // tell failure from an empty group.
                msg = ex.Message;
                return new List<int>();
            }
        }

        /// <summary>
        /// Vrai si un autre groupe (id différent de idExclu) porte déjà ce nom
        /// </summary>
        public bool ExisteDeja(string name, int idExclu)
        {
            // The default name counts as taken although it is not stored, so no stored group can
            // share it.
            if (name == NomDefaut)
                return true;
            return (int)K_Sql.ScalaireRepository("SELECT COUNT(*) FROM dbo.k_groupes WHERE name = @name AND id <> @id",
                K_Sql.Param("@name", name), K_Sql.Param("@id", idExclu)) > 0;
        }

        public void Creer(string name, string couleur)
        {
            // OUTPUT INSERTED.id returns the new id from the insert statement itself.
            Id = (int)K_Sql.ScalaireRepository("INSERT INTO dbo.k_groupes (name, couleur) OUTPUT INSERTED.id VALUES (@name, @couleur)",
                K_Sql.Param("@name", name), K_Sql.Param("@couleur", couleur));
            Name = name;
            Couleur = couleur;
        }

        public void MettreAJour(string name, string couleur)
        {
            K_Sql.ExecuterRepository("UPDATE dbo.k_groupes SET name = @name, couleur = @couleur WHERE id = @id",
                K_Sql.Param("@name", name), K_Sql.Param("@couleur", couleur), K_Sql.Param("@id", Id));
            Name = name;
            Couleur = couleur;
        }

        /// <summary>
        /// Supprime le groupe ; ses serveurs passent dans le groupe par défaut
        /// </summary>
        public void Supprimer()
        {
            // Servers are moved to group 0 in the same batch before the delete, so none keeps the
            // removed id; the object's own properties stay unchanged.
            K_Sql.ExecuterRepository("UPDATE dbo.k_serveurs SET groupe = 0 WHERE groupe = @id; DELETE FROM dbo.k_groupes WHERE id = @id;",
                K_Sql.Param("@id", Id));
        }
    }
}
