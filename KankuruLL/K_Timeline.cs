/*
 * Maps one row of dbo.k_timeline to an object and writes it back. Both loading constructors fill
 * the properties through Charger. The id constructor builds its query from Selection plus its own
 * WHERE clause. The DataRow constructor takes a row that already carries those columns. Creer
 * inserts and stores the generated id, Modifier rewrites the row with that Id, and Supprimer
 * deletes by an id given as text. None of the three throws: each returns any exception through its
 * out parameter, which is null on success.
 */
using System;
using System.Data;

namespace KankuruLL
{
    /// <summary>
    /// Événement de la timeline d'une instance (EventType 1 = vert, 2 = rouge, 3 = bleu).
    /// </summary>
    public class K_Timeline
    {
        public int Id { get; set; }
        public int InstanceId { get; set; }
        public int EventType { get; set; }
        public DateTime DateDebut { get; set; }
        /// <summary>
        /// Fin de l'événement, utile seulement si IsDuration (sinon souvent DateTime.MinValue)
        /// </summary>
        public DateTime DateFin { get; set; }
        public bool IsDuration { get; set; }
        public string Titre { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CreatedBy { get; set; } = string.Empty;
        public string UpdatedBy { get; set; } = string.Empty;

        public K_Timeline()
        {
        }

        /// <summary>
        /// When no row has this id, no error is raised and the object keeps its defaults: Id 0,
        /// empty strings.
        /// </summary>
        public K_Timeline(int id)
        {
            // Selection ends with a space, so this reads "... FROM dbo.k_timeline WHERE id = @id".
            DataTable dt = K_Sql.LireRepository(Selection + "WHERE id = @id", K_Sql.Param("@id", id));
            if (dt.Rows.Count > 0)
            {
                Charger(dt.Rows[0]);
            }
        }

        /// <summary>
        /// Colonnes lues par Charger, suivies de la clause WHERE de l'appelant
        /// </summary>
        internal const string Selection = "SELECT id, k_instance_id, eventtype, datedebut, datefin, isduration, titre, description, createdby, updatedby "
            + "FROM dbo.k_timeline ";

        /// <summary>
        /// The row must contain every column named in Selection, or Charger fails on the missing
        /// column.
        /// </summary>
        internal K_Timeline(DataRow r)
        {
            Charger(r);
        }

        /// <summary>
        /// The id, eventtype, datedebut, datefin and isduration columns are cast directly, so a
        /// DBNull in any of them throws InvalidCastException. The text columns go through ToString,
        /// which turns a DBNull into an empty string.
        /// </summary>
        private void Charger(DataRow r)
        {
            Id = (int)r["id"];
            InstanceId = (int)r["k_instance_id"];
            EventType = (int)r["eventtype"];
            DateDebut = (DateTime)r["datedebut"];
            // DateFin is read even when IsDuration is false, so the row must still hold a non-null
            // datefin.
            DateFin = (DateTime)r["datefin"];
            IsDuration = (bool)r["isduration"];
            Titre = r["titre"].ToString();
            Description = r["description"].ToString();
            CreatedBy = r["createdby"].ToString();
            UpdatedBy = r["updatedby"].ToString();
        }

        public void Creer(out Exception ex)
        {
            ex = null;
            try
            {
                // OUTPUT INSERTED.id returns the new row's id as the scalar result. UpdatedBy is
                // not written on insert.
                Id = (int)K_Sql.ScalaireRepository("INSERT INTO dbo.k_timeline (k_instance_id, eventtype, datedebut, datefin, isduration, titre, description, createdby) "
                    + "OUTPUT INSERTED.id VALUES (@instance, @eventtype, @datedebut, @datefin, @isduration, @titre, @description, @createdby)",
                    K_Sql.Param("@instance", InstanceId), K_Sql.Param("@eventtype", EventType), K_Sql.ParamDate("@datedebut", DateDebut),
                    K_Sql.ParamDate("@datefin", DateFin), K_Sql.Param("@isduration", IsDuration), K_Sql.Param("@titre", Titre),
                    K_Sql.Param("@description", Description), K_Sql.Param("@createdby", CreatedBy));
            }
            catch (Exception e)
            {
                // On failure, Id keeps the value it had before the call.
                ex = e;
            }
        }

        public void Modifier(out Exception ex)
        {
            ex = null;
            try
            {
                // InstanceId, EventType and CreatedBy are left unchanged. datemaj comes from the
                // server clock, not from this object.
                K_Sql.ExecuterRepository("UPDATE dbo.k_timeline SET datedebut = @datedebut, datefin = @datefin, isduration = @isduration, titre = @titre, "
                    + "description = @description, updatedby = @updatedby, datemaj = SYSDATETIME() WHERE id = @id",
                    K_Sql.ParamDate("@datedebut", DateDebut), K_Sql.ParamDate("@datefin", DateFin), K_Sql.Param("@isduration", IsDuration),
                    K_Sql.Param("@titre", Titre), K_Sql.Param("@description", Description), K_Sql.Param("@updatedby", UpdatedBy), K_Sql.Param("@id", Id));
            }
            catch (Exception e)
            {
                ex = e;
            }
        }

        /// <summary>
        /// Supprime l'événement dont l'id est donné en texte (id d'un TimelineEvent)
        /// </summary>
        public void Supprimer(string id, out Exception ex)
        {
            ex = null;
            try
            {
                // The object's own Id is ignored here. A null or non-numeric text makes int.Parse
                // throw, and that exception comes back through ex like a database error.
                K_Sql.ExecuterRepository("DELETE FROM dbo.k_timeline WHERE id = @id", K_Sql.Param("@id", int.Parse(id)));
            }
            catch (Exception e)
            {
                ex = e;
            }
        }
    }
}
