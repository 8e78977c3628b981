/*
 * Offers a time of day as a drop-down of quarter-hour values, read back as hour and minute
 * numbers. The constructor fills the combo box once; the getters and both SetTime overloads then
 * work on the selected item's "HH:MM:00" text by fixed character positions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using KankuruLL;

namespace NorriNix.controles
{
    /// <summary>
    /// Logique d'interaction pour TimePicker.xaml
    /// </summary>
    public partial class TimePicker : UserControl
    {
        #region Membres
        String _dateSelected;
        #endregion //Membres

        #region Constructors
        /// <summary>
        /// Adds 96 items (24 hours × 4 quarters), from 00:00:00 to 23:45:00, and selects only the
        /// first one.
        /// </summary>
        public TimePicker()
        {

            InitializeComponent();
            Boolean select=true ;
            for (int i = 0; i < 24;i++ )
            {
                // Pads to two digits by keeping the last two characters: 7 gives "07" and then
                // "07"; 13 gives "013" and then "13".
                String heures = "0" + i.ToString();
                heures = heures.Substring(heures.Length - 2, 2);
                String minutes="00";
                for (int j = 0; j < 4; j++)
                {
                    minutes = "0" + (j * 15).ToString();
                    minutes = minutes.Substring(minutes.Length - 2, 2);
                    ComboBoxItem itemCB = new ComboBoxItem();
                    itemCB.Content = heures + ":" + minutes + ":00";
                    if (select)
                    {
                        itemCB.IsSelected = true;
                        select = false;
                    }
                    comboBoxPicker.Items.Add(itemCB);
                }
            }
        }
        #endregion //Constructors

        #region Public interface
        /// <summary>
        /// Re-reads the selected item's text on every get and stores it in the field.
        /// </summary>
        public String DateSelected
        {
            get
            {
                ComboBoxItem item = comboBoxPicker.SelectedItem as ComboBoxItem;
                _dateSelected = item.Content.ToString();
                return _dateSelected;
            }
        }

        /// <summary>
        /// Parses characters 0–1, so "09:45:00" gives 9.
        /// </summary>
        public int getHeure()
        {
            int val = 0;
            int.TryParse(DateSelected.Substring(0, 2), out val);
            return val;
        }

        /// <summary>
        /// Parses characters 3–4, so "09:45:00" gives 45.
        /// </summary>
        public int getMinute()
        {
            int val = 0;
            int.TryParse(DateSelected.Substring(3, 2), out val);
            return val;
        }
        /// <summary>
        /// Selects the first item whose hour matches, which is that hour's ":00" item. If nothing
        /// matches, the selection is unchanged.
        /// </summary>
        public void SetTime(String heure)
        {
            if (heure.Length == 1)
            {
                heure = "0" + heure;
            }
            Boolean select=true ;
            foreach (ComboBoxItem itemcal in comboBoxPicker.Items)
            {
                if (select && itemcal.Content.ToString().Substring(0, 2) == heure)
                {
                    itemcal.IsSelected = true;
                    select = false;
                }
            }
        }

        public void SetTime(String heure,String minute)
        {
            if (heure.Length == 1)
            {
                heure = "0" + heure;
            }
            // Rounds the minute down to a quarter: 37 gives "30". A value of 60 or more leaves the
            // text empty, so no item matches and the selection is unchanged.
            int min = int.Parse(minute);
            String minuteString = "";
            if (min < 15)
            {
                minuteString = "00";
            }
            else if (min < 30)
            {
                minuteString = "15";
            }
            else if (min < 45)
            {
                minuteString = "30";
            }

            else if (min < 60)
            {
                minuteString = "45";
            }
            Boolean select = true;
            foreach (ComboBoxItem itemcal in comboBoxPicker.Items)
            {
                if (select && itemcal.Content.ToString().Substring(0, 2) == heure && itemcal.Content.ToString().Substring(3, 2) == minuteString)
                {
                    itemcal.IsSelected = true;
                    select = false;
                }
            }
        }

        #endregion //Public interface
    }
}
