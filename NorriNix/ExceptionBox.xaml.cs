/*
 * Window that shows an exception either as a plain message box or as a full error report with the
 * stack trace. The constructor stores the exception and the mode, then fills the text and adjusts
 * the layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NorriNix
{
    /// <summary>
    /// Interaction logic for ExceptionBox.xaml
    /// </summary>
    public partial class ExceptionBox : Window
    {
        Exception MyEx;
        /// <summary>
        /// True for expected messages: hides the side column, title row and stack trace, and sets a
        /// message-box title.
        /// </summary>
        bool _isMaitrise;

        public ExceptionBox(Exception ex) : this(ex, false)
        {
        }

        public ExceptionBox(Exception ex, bool isMaitrise)
        {
            InitializeComponent();
            MyEx = ex;
            _isMaitrise = isMaitrise;
            AfficherMessage();
            AfficherImage();
        }
        private void AfficherImage()
        {
            if (_isMaitrise)
            {
                ColGauche.Width = new GridLength(0);
                RowStackTitle.Height = new GridLength(0);
                RowStackTrace.Height = new GridLength(0);
                return;
            }
            // Only full error reports get the 70-pixel left column.
            ColGauche.Width = new GridLength(70);
        }
        private void AfficherMessage()
        {
            TxtMessage.Document.Blocks.Clear();
            TxtMessage.Document.LineHeight = 8;

            Exception currentEx = MyEx;
            Paragraph para = new Paragraph();
            // Walks the InnerException chain, adding each message as a run in the same paragraph,
            // outermost first.
            while (currentEx != null)
            {
                para.Inlines.Add(new Run(currentEx.Message));
                currentEx = currentEx.InnerException;
            }

            TxtMessage.Document.Blocks.Add(para);

            //le stacktrace
            if (!_isMaitrise)
            {
                TxtStackTrace.Document.Blocks.Clear();
                TxtStackTrace.Document.LineHeight = 8;
                // Only the outer exception's stack trace is shown; the stack traces of inner
                // exceptions are not.
                TxtStackTrace.Document.Blocks.Add(new Paragraph(new Run(MyEx.StackTrace)));
                this.Title = "An Exception has occured";
            }
            else
            {
                this.Title = "Kankuru Message Box";
            }
        }
        private void BuOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
