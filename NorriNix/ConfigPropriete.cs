using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Controls;


namespace NorriNix
{
    /// <summary>
    /// Classe permettant de représenter la fiche configuration
    /// </summary>
    public class ConfigPropriete
    {
        /// <summary>
        ///nom de la propriété pour l'utilisateur de la configuration
        /// </summary>
        private string _displayName;
        /// <summary>
        /// valeur enregistré dans l'instance lié a la configuration
        /// </summary>
        private string _configValue;
        /// <summary>
        /// description de la configuration
        /// </summary>
        private string _description;
        /// <summary>
        /// valeur courante de la configuration du serveur SQLSERVER
        /// </summary>
        private string _runValue;
        /// <summary>
        /// indique s'il s'agit d'une configuaration avancee ou non
        /// </summary>
        private string _isAdvanced;
        /// <summary>
        /// couleur indiquant si la config est modifiée ou non
        /// </summary>
        private Brush _couleurConfig;
        /// <summary>
        /// couleur indiquant si la config run est modifiée ou non
        /// </summary>
        private Brush _couleurRun;
        /// <summary>
        /// couleur de la police indiquant si la config est modifiée ou non
        /// </summary>
        private Brush _couleurFontConfig;
        /// <summary>
        /// couleur de la police indiquant si la config run est modifiée ou non
        /// </summary>
        private Brush _couleurFontRun;
        /// <summary>
        /// Style de la police indiquant si le caractere est en gras ou non
        /// </summary>
        private string _fontConfig;
        /// <summary>
        /// Style de la police indiquant si le caractere run est en gras
        /// </summary>
        private string _fontRun;
        /// <summary>
        /// valeur par défaut de l'instance
        /// </summary>
        private string _valeurDefaut;
        /// <summary>
        /// valeur de la strategie donné par l'administrateur
        /// </summary>
        private string _valeurStrategie;

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="dname">nom de la configuration affichée</param>
        /// <param name="valeur">valeur de l'instance</param>
        /// <param name="desc">description de la configuration</param>
        /// <param name="run">valeur du serveur</param>
        /// <param name="adv">la valeur indiquant s'il s'agit d'une config avancé ou non</param>
        /// <param name="_listeDefault">liste des valeurs par defaut de l'instance</param>
        public ConfigPropriete(string dname, string valeur, string desc, string run, string adv,Dictionary<string,string> _listeDefault)
        {
            // Colours and font weights are set once, here, from the entry for dname in
            // _listeDefault. Until a difference is found, the config cell has no brush, the run
            // cell has a transparent one, and both stay black and normal. A null dictionary or a
            // null dname throws at the lookup.
            string valeur_complete = "";
            this._valeurDefaut = "";
            this._valeurStrategie = "";
            this._displayName = dname;
            this._configValue = valeur;
            this._description = desc;
            this._runValue = run;
            this._isAdvanced = adv;
            this._couleurConfig = null;
            this._couleurFontConfig = Brushes.Black;
            this._fontConfig = "normal";
            this._couleurRun = Brushes.Transparent;
            this._couleurFontRun = Brushes.Black;
            this._fontRun = "normal";
            if (_listeDefault.ContainsKey(dname))
            {
                BrushConverter cb = new BrushConverter();
                // An entry must read "default|policy". Without a "|", IndexOf returns -1 and
                // Substring(0, -1) throws ArgumentOutOfRangeException.
                _listeDefault.TryGetValue(dname, out valeur_complete);
                // recuperer la valeur par défaut
                _valeurDefaut = valeur_complete.Substring(0, valeur_complete.IndexOf("|"));
                // This takes everything after the first "|". The length is the total length minus
                // the index minus one. For "0|1" the index is 1, so Substring(2, 1) gives "1". For
                // "a|b|c" the policy becomes "b|c".
                _valeurStrategie = valeur_complete.Substring(valeur_complete.IndexOf("|") + 1, valeur_complete.Length - valeur_complete.IndexOf("|") - 1);
                // si la valeur de config est differente de la valeur par défaut
                if (_configValue != _valeurDefaut)
                {
                    _couleurConfig = Brushes.Yellow;
                    _fontConfig = "bold";
                }
                // si la valeur de config est differente de la valeur de la strategie
                if (_configValue != _valeurStrategie)
                {
                    _couleurConfig = Brushes.Orange;
                    _couleurFontConfig = Brushes.Black;
                    _fontConfig = "bold";
                }
                // si la valeur du serveur est differente de la valeur par défaut
                if (_runValue != _valeurDefaut)
                {
                    _couleurRun = Brushes.Yellow;
                    _fontRun = "bold";
                }
                // si la valeur du serveur est differente de la valeur de la strategie
                if (_runValue != _valeurStrategie)
                {
                    // As for the config value, this test comes last so orange wins over yellow.
                    _couleurRun = Brushes.Orange;
                    _couleurFontRun = Brushes.Black;
                    _fontRun = "bold";
                }
            }
            else
            {
                // Settings with no entry get "NC" for both values and keep the neutral colours,
                // since no comparison is made.
                this._valeurDefaut = "NC";
                this._valeurStrategie = "NC";
            }
        }

        //proprietes
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté displayname
        /// </summary>
        public string DisplayName
        {
            get { return this._displayName; }
            set { this._displayName = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté configvalue
        /// </summary>
        public string ConfigValue
        {
            get { return this._configValue; }
            // Setting this or RunValue later does not recompute the colours or font weights. They
            // still reflect the values given to the constructor.
            set { this._configValue = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté description
        /// </summary>
        public string Description
        {
            get { return this._description; }
            set { this._description = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté Runvalue
        /// </summary>
        public string RunValue
        {
            get { return this._runValue; }
            set { this._runValue = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté IsAdvanced
        /// </summary>
        public string IsAdvanced
        {
            get { return this._isAdvanced; }
            set { this._isAdvanced = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté CouleurConfig
        /// </summary>
        public Brush CouleurConfig
        {
            get { return this._couleurConfig; }
            set { this._couleurConfig = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté CouleurRun
        /// </summary>
        public Brush CouleurRun
        {
            get { return this._couleurRun; }
            set { this._couleurRun = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté FontConfig
        /// </summary>
        public string FontConfig
        {
            get { return this._fontConfig; }
            set { this._fontConfig = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté FontRun
        /// </summary>
        public string FontRun
        {
            get { return this._fontRun; }
            set { this._fontRun = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté CouleurFontConfig
        /// </summary>
        public Brush CouleurFontConfig
        {
            get { return this._couleurFontConfig; }
            set { this._couleurFontConfig = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté CouleurFontRun
        /// </summary>
        public Brush CouleurFontRun
        {
            get { return this._couleurFontRun; }
            set { this._couleurFontRun = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté ValeurDefaut
        /// </summary>
        public string ValeurDefaut
        {
            get { return this._valeurDefaut; }
            // Changing the default or policy here also leaves the colours as the constructor
            // computed them.
            set { this._valeurDefaut = value; }
        }
        /// <summary>
        /// Accesseur
        /// Propriete permettant de recuperer la proprieté ValeurStrategie
        /// </summary>
        public string ValeurStrategie
        {
            get { return this._valeurStrategie; }
            set { this._valeurStrategie = value; }
        }
    }
}
