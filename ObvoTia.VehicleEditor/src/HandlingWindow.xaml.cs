/*
 * Edits a vehicle's handling values in a dialog. LoadStats copies the given definition into text
 * boxes and sliders and keeps a reference to that same object. OK writes the controls back into it
 * and closes, and Cancel closes without writing. LoadStats must run before OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObvoTia.VehicleEditor
{
    public partial class HandlingWindow : Window
    {
        /// <summary>
        /// The caller's own object, so OK_Click's changes are visible to the caller; null until
        /// LoadStats runs.
        /// </summary>
        private CustomVehicleDefinition definition;

        public HandlingWindow()
        {
            InitializeComponent();
        }

        public void LoadStats(CustomVehicleDefinition definition)
        {
            this.definition = definition;

            // ToString and the Convert.ToSingle parse in OK_Click both use the current culture, so
            // a value like 1.5 round-trips even where the decimal mark is a comma.
            AccelerationBox.Text = definition.Acceleration.ToString();
            MaxSpeedBox.Text = definition.MaxSpeed.ToString();
            TurnSpeedBox.Text = definition.TurnSpeed.ToString();
            MaxTurnBox.Text = definition.MaxTurn.ToString();

            ForwardFrictionBox.Text = definition.ForwardFriction.ToString();
            TurnFrictionBox.Text = definition.TurnFriction.ToString();

            TurnSpeedReduxSlider.Value = definition.TurnSpeedReduction;
            InertiaSlider.Value = definition.Inertia;
            SpinForceBox.Text = definition.SpinForceWhenTurning.ToString();

            BackpedalSlider.Value = definition.BackpedalSpeedAmount;
            AirControlSlider.Value = definition.AirControlAmount;
            GroundRepulsionSlider.Value = definition.GroundRepulsion;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Fields are assigned in order, so if a later box fails to parse, earlier fields keep
            // their new values; an empty box also throws FormatException.
            try
            {
                definition.Acceleration = Convert.ToSingle(AccelerationBox.Text);
                definition.MaxSpeed = Convert.ToSingle(MaxSpeedBox.Text);
                definition.TurnSpeed = Convert.ToSingle(TurnSpeedBox.Text);
                definition.MaxTurn = Convert.ToSingle(MaxTurnBox.Text);

                definition.ForwardFriction = Convert.ToSingle(ForwardFrictionBox.Text);
                definition.TurnFriction = Convert.ToSingle(TurnFrictionBox.Text);

                definition.TurnSpeedReduction = (float)TurnSpeedReduxSlider.Value;
                definition.Inertia = (float)InertiaSlider.Value;
                definition.SpinForceWhenTurning = Convert.ToSingle(SpinForceBox.Text);

                definition.BackpedalSpeedAmount = (float)BackpedalSlider.Value;
                definition.AirControlAmount = (float)AirControlSlider.Value;
                definition.GroundRepulsion = (float)GroundRepulsionSlider.Value;
            }
            catch (FormatException ex)
            {
                MessageBox.Show("Wrong number format or invalid input:\n" + ex.Message);
                // Returning keeps the window open so the input can be corrected.
                return;
            }

            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
