/*
 * Each class fixes an AuditGrid to one audit. It passes the description shown above the grid and a
 * lambda that calls the matching K_Sql audit method. The content id goes to the base unchanged.
 * The lambda runs on the grid's worker thread, on a connection the base has already opened to the
 * selected database, and must return a DataTable.
 */
namespace NorriNix.controles
{
    // Les audits de la base sélectionnée ouverts par le ruban : chacun une requête K_Sql dans une AuditGrid.

    public class AuditBadType : AuditGrid
    {
        /// <summary>
        /// A new audit follows the same pattern: a subclass whose constructor passes a description
        /// and a lambda calling one K_Sql method.
        /// </summary>
        public AuditBadType(string pContenId)
            : base(pContenId, "Columns whose type is deprecated, approximate, unbounded or doubtful for what they hold", sql => sql.k_Audit_BadType()) { }
    }

    public class AuditHeap : AuditGrid
    {
        public AuditHeap(string pContenId)
            : base(pContenId, "Tables without a clustered index", sql => sql.k_Audit_Heap()) { }
    }

    public class AuditIndexDoublon : AuditGrid
    {
        /// <summary>
        /// By its label, indexes on (a, b) and (a, b) are reported as Duplicate, while (a, b) next
        /// to (a, b, c) is reported as Overlapping.
        /// </summary>
        public AuditIndexDoublon(string pContenId)
            : base(pContenId, "Indexes with the same keys (Duplicate) or whose keys begin with another index's keys (Overlapping)", sql => sql.k_Audit_IndexDoublon()) { }
    }

    public class AuditFKWithoutIndex : AuditGrid
    {
        public AuditFKWithoutIndex(string pContenId)
            : base(pContenId, "Foreign keys whose columns do not lead any index of their table", sql => sql.k_Audit_FKWithoutIndex()) { }
    }

    public class AuditTableWithoutPK : AuditGrid
    {
        public AuditTableWithoutPK(string pContenId)
            : base(pContenId, "Tables without a primary key or without a clustered index", sql => sql.k_Audit_TableWithoutPK()) { }
    }

    public class AuditLastTableAccess : AuditGrid
    {
        /// <summary>
        /// Empty cells mean no recorded access. Because the label counts only since the instance
        /// restarted, a recent restart makes every table look unused.
        /// </summary>
        public AuditLastTableAccess(string pContenId)
            : base(pContenId, "Last reads and writes of each table since the last restart of the instance (empty: no access)", sql => sql.k_Audit_LastTableAccess()) { }
    }

    public class AuditLastProceduresExecution : AuditGrid
    {
        /// <summary>
        /// An empty cell only means the procedure has not run since its plan was cached, not that
        /// it never runs.
        /// </summary>
        public AuditLastProceduresExecution(string pContenId)
            : base(pContenId, "Last execution of each procedure since its plan was cached (empty: not executed since)", sql => sql.k_Audit_LastProceduresExecution()) { }
    }

    public class AuditHardCoded : AuditGrid
    {
        public AuditHardCoded(string pContenId)
            : base(pContenId, "Modules that name a database or a linked server, or query a remote source", sql => sql.k_Audit_HardCoded()) { }
    }

    public class AuditDisabledIndex : AuditGrid
    {
        public AuditDisabledIndex(string pContenId)
            : base(pContenId, "Disabled indexes", sql => sql.k_Audit_DisabledIndex()) { }
    }
}
