using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace KankuruLL
{
    /// <summary>
    /// T-SQL text tools over ScriptDom: re-indent a script, put it on one line, list the tables
    /// and the procedures it names.
    /// </summary>
    public static class KQuery
    {
        /// <summary>
        /// Re-indents the script with the given generator options. When the script does not
        /// parse, the text comes back unchanged and error tells where.
        /// </summary>
        public static string ReformatQuery(string sql, SqlScriptGeneratorOptions options, out string error)
        {
            try
            {
                TSqlFragment fragment = Parser(sql, out error);
                if (error != string.Empty)
                    return sql;
                string script;
                new Sql160ScriptGenerator(options).GenerateScript(fragment, out script);
                return script;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return sql;
            }
        }

        /// <summary>
        /// The reformatted script on one line: the spaces between tokens become one space, so
        /// batches are joined by " GO " (SqlIndent splits them again before indenting).
        /// </summary>
        public static string ReformatQueryOneLine(string sql, out string error)
        {
            string script = ReformatQuery(sql, new SqlScriptGeneratorOptions(), out error);
            if (error != string.Empty)
                return sql;

            IList<ParseError> errors;
            StringBuilder sb = new StringBuilder();
            bool blanc = false;
            foreach (TSqlParserToken token in new TSql160Parser(true).GetTokenStream(new StringReader(script), out errors))
            {
                if (token.TokenType == TSqlTokenType.WhiteSpace)
                    blanc = true;
                else if (token.Text != null)
                {
                    if (blanc && sb.Length > 0)
                        sb.Append(' ');
                    sb.Append(token.Text);
                    blanc = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Tables the script reads or writes, as written (schema.name or name), each once.
        /// </summary>
        public static List<string> GetTableList(string sql)
        {
            string error;
            ListeNoms liste = new ListeNoms();
            Parser(sql, out error).Accept(liste);
            return liste.Tables;
        }

        /// <summary>
        /// Procedures the script executes, as written, each once; EXEC @variable is left out.
        /// </summary>
        public static List<string> GetProcedureList(string sql)
        {
            string error;
            ListeNoms liste = new ListeNoms();
            Parser(sql, out error).Accept(liste);
            return liste.Procedures;
        }

        private static TSqlFragment Parser(string sql, out string error)
        {
            IList<ParseError> errors;
            TSqlFragment fragment = new TSql160Parser(true).Parse(new StringReader(sql), out errors);
            error = string.Join(Environment.NewLine, errors.Select(e => String.Format("Line {0}, Column {1}: {2}", e.Line, e.Column, e.Message)));
            return fragment;
        }

        private class ListeNoms : TSqlFragmentVisitor
        {
            public List<string> Tables = new List<string>();
            public List<string> Procedures = new List<string>();

            public override void Visit(NamedTableReference node)
            {
                Ajouter(Tables, node.SchemaObject);
            }

            public override void Visit(ExecutableProcedureReference node)
            {
                if (node.ProcedureReference.ProcedureReference != null)
                    Ajouter(Procedures, node.ProcedureReference.ProcedureReference.Name);
            }

            private static void Ajouter(List<string> liste, SchemaObjectName nom)
            {
                string texte = string.Join(".", nom.Identifiers.Select(i => i.Value));
                if (!liste.Contains(texte, StringComparer.OrdinalIgnoreCase))
                    liste.Add(texte);
            }
        }
    }
}
