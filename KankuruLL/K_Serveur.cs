using System;
using System.Collections.Generic;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Serveur du repository, qui porte une ou plusieurs instances SQL Server.
    /// </summary>
    public class K_Serveur
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Adresse IP ou nom d'hôte
        /// </summary>
        public string IpName { get; set; } = string.Empty;
        /// <summary>
        /// Id du groupe (0 = groupe par défaut)
        /// </summary>
        public int Groupe { get; set; }

        #region constructeurs
        public K_Serveur()
        {
        }

        public K_Serveur(int id)
        {
            Charger(K_Sql.LireRepository("SELECT id, name, description, ipname, groupe FROM dbo.k_serveurs WHERE id = @id", K_Sql.Param("@id", id)));
        }

        public K_Serveur(string name)
        {
            Charger(K_Sql.LireRepository("SELECT id, name, description, ipname, groupe FROM dbo.k_serveurs WHERE name = @name", K_Sql.Param("@name", name)));
        }

        private void Charger(DataTable dt)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow r = dt.Rows[0];
                Id = (int)r["id"];
                Name = r["name"].ToString();
                Description = r["description"].ToString();
                IpName = r["ipname"].ToString();
                Groupe = (int)r["groupe"];
            }
        }
        #endregion

        /// <summary>
        /// Ids des instances du serveur
        /// </summary>
        public List<int> ListeDesInstance(out Exception ex)
        {
            ex = null;
            try
            {
                return ToolBox.ListeIds("SELECT id FROM dbo.k_instances WHERE k_serveur_id = @id ORDER BY name", K_Sql.Param("@id", Id));
            }
            catch (Exception e)
            {
                ex = e;
                return new List<int>();
            }
        }

        /// <summary>
        /// Vrai si un autre serveur (id différent de idExclu) porte déjà ce nom
        /// </summary>
        public bool ExisteDeja(string name, int idExclu)
        {
            return (int)K_Sql.ScalaireRepository("SELECT COUNT(*) FROM dbo.k_serveurs WHERE name = @name AND id <> @id",
                K_Sql.Param("@name", name), K_Sql.Param("@id", idExclu)) > 0;
        }

        /// <summary>
        /// Crée le serveur ; groupeId est l'id du groupe en texte
        /// </summary>
        public void Creer(string name, string description, string ipName, string groupeId)
        {
            Id = (int)K_Sql.ScalaireRepository("INSERT INTO dbo.k_serveurs (name, description, ipname, groupe) OUTPUT INSERTED.id VALUES (@name, @description, @ipname, @groupe)",
                K_Sql.Param("@name", name), K_Sql.Param("@description", description), K_Sql.Param("@ipname", ipName), K_Sql.Param("@groupe", int.Parse(groupeId)));
            Affecter(name, description, ipName, groupeId);
        }

        public void MettreAJour(string name, string description, string ipName, string groupeId)
        {
            K_Sql.ExecuterRepository("UPDATE dbo.k_serveurs SET name = @name, description = @description, ipname = @ipname, groupe = @groupe WHERE id = @id",
                K_Sql.Param("@name", name), K_Sql.Param("@description", description), K_Sql.Param("@ipname", ipName), K_Sql.Param("@groupe", int.Parse(groupeId)), K_Sql.Param("@id", Id));
            Affecter(name, description, ipName, groupeId);
        }

        private void Affecter(string name, string description, string ipName, string groupeId)
        {
            Name = name;
            Description = description;
            IpName = ipName;
            Groupe = int.Parse(groupeId);
        }

        /// <summary>
        /// Supprime le serveur ; ses instances et leurs données partent avec lui (ON DELETE CASCADE)
        /// </summary>
        public void Supprimer()
        {
            K_Sql.ExecuterRepository("DELETE FROM dbo.k_serveurs WHERE id = @id", K_Sql.Param("@id", Id));
        }
    }
}
