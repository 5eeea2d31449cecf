/*
 * Modal pause prompt whose Resume and Cancel buttons close it with Yes or Cancel. If Duration is
 * positive when the form loads, a one-second timer counts down in the label and closes the form
 * with Yes when the count reaches zero. With a Duration of zero it waits for a button.
 */
using System;
using System.Windows.Forms;

namespace DorsaZo
{
    public partial class PauseDialog : Form
    {
        private int _Duration;
        public System.Windows.Forms.Timer timer;
        public string Alert
        {
            get { return LabelAlert.Text; }
            set
            {
                // A null or empty value hides the label instead of showing a blank line.
                if (String.IsNullOrEmpty(value))
                {
                    LabelAlert.Text = String.Empty;
                    LabelAlert.Visible = false;
                }
                else
                {
                    LabelAlert.Text = value;
                    LabelAlert.Visible = true;
                }
            }
        }

        public int Duration
        {
            get { return _Duration; }
            set
            {
                if (value >= 0)
                    _Duration = value;
                else
                    throw new ArgumentException("Duration must be greater than or equal to 0");
            }
        }


        public PauseDialog()
        {
            InitializeComponent();
            // _Duration is still 0 here, so this constructor always shows the plain message.
            // Setting Duration afterwards still starts a countdown at Load, but this text stays
            // until the first tick.
            if (_Duration > 0)
                Alert = "Execution paused for " + _Duration.ToString() + " seconds.";
            else
                Alert = "Execution paused.";
        }

        public PauseDialog(int initDuration)
        {
            InitializeComponent();
            Duration = initDuration;
            if (_Duration > 0)
                Alert = "Execution paused for " + _Duration.ToString() + " seconds.";
            else
                Alert = "Execution paused.";
        }

        private void PauseDialog_Loaded(object sender, EventArgs e)
        {
            if (_Duration > 0)
            {
                timer = new System.Windows.Forms.Timer();
                timer.Interval = 1000;
                timer.Tick += new EventHandler( (_o,_e) => Tick(sender,e,this) );
                timer.Start();
            }
        }

        private static void Tick( object _sender, EventArgs _e , PauseDialog pd)
        {
            // The decrement goes through the Duration setter. With 3, the label first reads 3, and
            // the next two ticks show 2 and 1. The third tick reaches 0 and closes the form, about
            // 3 seconds after Load.
            if (--pd.Duration > 0)
            {
                pd.Alert= "Execution paused for " + pd.Duration.ToString() + " seconds.";
                Application.DoEvents();
            }
            else
            {
                pd.timer.Stop();
                pd.DialogResult = DialogResult.Yes;
                pd.Close();
            }
        }
    }
}
