/*
 * Shows two SQL scripts side by side and highlights the lines that differ. Each script is set as a
 * collection of batches and split into a line list. Each MiseANiveauTexte call fills its box with
 * one paragraph per line, padded to the longer script so that paragraph i is line i on both sides;
 * both scripts should therefore be set before either box is filled. ColorierErreur compares the
 * lines pairwise after normalizing them. The ColorierSyntaxe methods recolor each paragraph from a
 * highlighting definition loaded once from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;

namespace NorriNix.controles
{
    /// <summary>
    /// Les deux scripts d'un objet comparé côte à côte, ligne à ligne ; les lignes qui diffèrent
    /// sont surlignées des deux côtés.
    /// </summary>
    public partial class ScriptComparer : UserControl
    {
        /// <summary>
        /// Maps each color name to a brush from the definition's Color elements. It is shared by
        /// all instances and filled on first use.
        /// </summary>
        private static Dictionary<string, Brush> _couleurs;
        /// <summary>
        /// Maps each uppercase keyword to a brush. It stays null until ChargerDefinition runs, and
        /// that null is the check made before coloring.
        /// </summary>
        private static Dictionary<string, Brush> _motsCles;
        private List<string> _lignes1 = new List<string>();
        private List<string> _lignes2 = new List<string>();

        public ScriptComparer()
        {
            InitializeComponent();
        }

        public StringCollection Script1 { set { _lignes1 = Decouper(value); } }
        public StringCollection Script2 { set { _lignes2 = Decouper(value); } }
        public bool IgnoreCaseSensitive { get; set; }
        public bool CheckComment { get; set; }
        public bool IsStrictMode { get; set; }

        // Les lots du script, séparés par GO, en lignes ; null donne un texte vide
        private static List<string> Decouper(StringCollection script)
        {
            var lignes = new List<string>();
            if (script == null) return lignes;
            foreach (string lot in script)
            {
                // A "GO" line goes between batches: batches "A\r\nB" and "C" give the lines A, B,
                // GO, C.
                if (lignes.Count > 0) lignes.Add("GO");
                lignes.AddRange(lot.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'));
            }
            return lignes;
        }

        public void MiseANiveauTexte1()
        {
            Remplir(TxtScript1, _lignes1);
        }

        public void MiseANiveauTexte2()
        {
            Remplir(TxtScript2, _lignes2);
        }

        // Un paragraphe par ligne, complété de lignes vides jusqu'à la longueur du plus long script
        private void Remplir(RichTextBox rtb, List<string> lignes)
        {
            // The wide page keeps long lines from wrapping, so each paragraph stays one visual
            // line, level with the other box.
            var doc = new FlowDocument { PageWidth = 5000, PagePadding = new Thickness(2) };
            // Example: scripts of 10 and 12 lines give 12 paragraphs in both boxes, and the last 2
            // in the first box are empty.
            int nb = Math.Max(_lignes1.Count, _lignes2.Count);
            for (int i = 0; i < nb; i++)
                doc.Blocks.Add(new Paragraph(new Run(i < lignes.Count ? lignes[i] : "")) { Margin = new Thickness(0) });
            rtb.Document = doc;
        }

        public void ColorierErreur()
        {
            var p1 = TxtScript1.Document.Blocks.ToList();
            var p2 = TxtScript2.Document.Blocks.ToList();
            for (int i = 0; i < Math.Min(p1.Count, p2.Count); i++)
            {
                // Lines are taken from the lists rather than from the boxes, so syntax coloring
                // does not change the comparison.
                string l1 = i < _lignes1.Count ? _lignes1[i] : "";
                string l2 = i < _lignes2.Count ? _lignes2[i] : "";
                // The third argument of String.Compare ignores case when it is true.
                if (String.Compare(Normaliser(l1), Normaliser(l2), IgnoreCaseSensitive) != 0)
                {
                    p1[i].Background = Brushes.LightPink;
                    p2[i].Background = Brushes.LightPink;
                }
            }
        }

        // Les règles de la comparaison des objets, sur une ligne : commentaires et espaces selon les options
        private string Normaliser(string ligne)
        {
            ligne = ligne.Trim();
            // Block comments, up to their close or the end of the line, and "--" comments are
            // removed, so "SELECT a -- x" becomes "SELECT a ".
            if (!CheckComment) ligne = Regex.Replace(ligne, @"/\*.*?(\*/|$)|--.*$", "");
            // Outside strict mode all whitespace is removed, so "SELECT  a" and "SELECT a" compare
            // equal.
            if (!IsStrictMode) ligne = Regex.Replace(ligne, @"\s", "");
            return ligne;
        }

        public void ColorierSyntaxe1()
        {
            ColorierSyntaxe(TxtScript1);
        }

        public void ColorierSyntaxe2()
        {
            ColorierSyntaxe(TxtScript2);
        }

        // Commentaires, chaînes et mots clés aux couleurs de la définition NorriNix.SQL.xshd
        private static void ColorierSyntaxe(RichTextBox rtb)
        {
            if (_motsCles == null) ChargerDefinition();
            foreach (Paragraph p in rtb.Document.Blocks.OfType<Paragraph>())
            {
                string texte = new TextRange(p.ContentStart, p.ContentEnd).Text;
                // The paragraph's text is kept and its runs are rebuilt. The paragraph itself,
                // with any highlight background, stays.
                p.Inlines.Clear();
                // Tokens are tried in order: a "--" comment to the end of the line, a quoted
                // string that may be unclosed, a word, or a run of other characters. For example,
                // "SELECT 'x' FROM t" gives SELECT, space, 'x', space, FROM, space and t.
                foreach (Match m in Regex.Matches(texte, @"--.*|'[^']*'?|\w+|[^\w']+"))
                {
                    Run run = new Run(m.Value);
                    Brush couleur;
                    // Words are looked up in uppercase, so "select" and "SELECT" get the same
                    // color.
                    if (m.Value.StartsWith("--")) _couleurs.TryGetValue("Comment", out couleur);
                    else if (m.Value.StartsWith("'")) _couleurs.TryGetValue("String", out couleur);
                    else _motsCles.TryGetValue(m.Value.ToUpperInvariant(), out couleur);
                    // couleur stays null for a token with no entry, and the run then keeps the
                    // default color.
                    if (couleur != null) run.Foreground = couleur;
                    p.Inlines.Add(run);
                }
            }
        }

        private static void ChargerDefinition()
        {
            XDocument xshd;
            using (System.IO.Stream s = typeof(MainWindow).Assembly.GetManifestResourceStream("NorriNix.SQL.xshd"))
                xshd = XDocument.Load(s);
            // Each Color element maps its name attribute to a brush parsed from its foreground
            // attribute.
            _couleurs = xshd.Descendants().Where(e => e.Name.LocalName == "Color")
                .ToDictionary(e => (string)e.Attribute("name"), e => (Brush)new BrushConverter().ConvertFromString((string)e.Attribute("foreground")));
            _motsCles = new Dictionary<string, Brush>();
            // Each Word takes the color named by its Keywords group. A word listed in two groups
            // keeps the color of the last one.
            foreach (XElement mots in xshd.Descendants().Where(e => e.Name.LocalName == "Keywords"))
                foreach (XElement mot in mots.Elements().Where(e => e.Name.LocalName == "Word"))
                    _motsCles[mot.Value.ToUpperInvariant()] = _couleurs[(string)mots.Attribute("color")];
        }
    }
}
