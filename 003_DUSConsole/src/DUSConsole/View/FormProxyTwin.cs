/*
 * Shows a fixed-size dialog that fills six input controls from the ProxySetup given to
 * ProxySetupInfoService, and on Salva or Test writes them back into that stored value, sets
 * OperationType and closes with OK. ProxySetupInfoService must be assigned before the user can
 * press Salva or Test, because Confirm writes into the stored value and reads the enum selected by
 * the setter. Annulla and Esc close with Cancel and write nothing back.
 */
using System;
using System.Windows.Forms;
using RENVITIX.Common.Model;

namespace DUSConsole.View
{
    /// <summary>
    /// Dialogo delle impostazioni proxy del servizio. Salva e Test chiudono con OK e scrivono i
    /// campi in ProxySetupInfoService; OperationType dice quale dei due: 0 salva, 1 prova.
    /// </summary>
    public class FormProxyTwin : Form
    {
        /// <summary>
        /// Confirm writes into this stored value, so callers read the edited fields back through
        /// ProxySetupInfoService after the dialog returns OK.
        /// </summary>
        private ProxySetup proxySetupInfoService;

        private ComboBox comboProxySet = new ComboBox();
        private TextBox textAddress = new TextBox();
        private NumericUpDown numericPort = new NumericUpDown();
        private TextBox textDomain = new TextBox();
        private TextBox textUser = new TextBox();
        private TextBox textPassword = new TextBox();

        public int OperationType { get; private set; }

        public ProxySetup ProxySetupInfoService
        {
            get { return proxySetupInfoService; }
            set
            {
                proxySetupInfoService = value;
                // This matches an entry because the constructor loads each defined ProxySetType
                // value into the list as a boxed enum.
                comboProxySet.SelectedItem = value.ProxySet;
                textAddress.Text = value.ProxyAddress;
                // NumericUpDown throws ArgumentOutOfRangeException outside Minimum (0) to Maximum.
                // The constructor has already raised Maximum to 65535, so a port such as 8080
                // fits, while the default Maximum of 100 would reject it.
                numericPort.Value = value.ProxyPort;
                textDomain.Text = value.ProxyDomain;
                textUser.Text = value.ProxyUser;
                textPassword.Text = value.ProxyPassword;
            }
        }

        public FormProxyTwin(string message)
        {
            this.Text = "Impostazioni proxy";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(330, 230);

            Label labelMessage = new Label();
            labelMessage.Text = message;
            labelMessage.SetBounds(10, 8, 310, 20);
            this.Controls.Add(labelMessage);

            comboProxySet.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (ProxySetType proxySetType in Enum.GetValues(typeof(ProxySetType)))
                comboProxySet.Items.Add(proxySetType);
            numericPort.Maximum = 65535;
            textPassword.PasswordChar = '*';

            // Captions and fields pair by index. Row i sits at y = 30 + 27·i, with the label 3 px
            // lower, so the sixth row (Password) spans 165 to 185, just above the buttons at 195.
            string[] captions = { "Tipo", "Indirizzo", "Porta", "Dominio", "Utente", "Password" };
            Control[] fields = { comboProxySet, textAddress, numericPort, textDomain, textUser, textPassword };
            for (int i = 0; i < fields.Length; i++)
            {
                Label label = new Label();
                label.Text = captions[i];
                label.SetBounds(10, 33 + i * 27, 80, 20);
                fields[i].SetBounds(95, 30 + i * 27, 225, 20);
                this.Controls.Add(label);
                this.Controls.Add(fields[i]);
            }

            // The second argument is the OperationType that Confirm records. The value -1 gives
            // Annulla no Click handler.
            AddButton("Salva", 0, 85);
            AddButton("Test", 1, 165);
            Button buttonCancel = AddButton("Annulla", -1, 245);
            // Annulla closes through its DialogResult alone, and CancelButton maps Esc to it.
            // OperationType keeps its previous value (0, which also means save, if nothing was
            // confirmed), so callers must check for OK before reading it.
            buttonCancel.DialogResult = DialogResult.Cancel;
            this.CancelButton = buttonCancel;
        }

        private Button AddButton(string text, int operationType, int left)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(left, 195, 75, 25);
            // The anonymous delegate captures this call's operationType, so each button passes its
            // own value.
            if (operationType >= 0)
                button.Click += delegate { Confirm(operationType); };
            this.Controls.Add(button);
            return button;
        }

        private void Confirm(int operationType)
        {
            // Unboxing needs an entry to be selected, which the ProxySetupInfoService setter
            // provides.
            proxySetupInfoService.ProxySet = (ProxySetType)comboProxySet.SelectedItem;
            proxySetupInfoService.ProxyAddress = textAddress.Text;
            proxySetupInfoService.ProxyPort = (int)numericPort.Value;
            proxySetupInfoService.ProxyDomain = textDomain.Text;
            proxySetupInfoService.ProxyUser = textUser.Text;
            proxySetupInfoService.ProxyPassword = textPassword.Text;
            // This is set after the fields, so a caller that sees OK finds both the values and the
            // operation ready. Assigning DialogResult closes the form when it was opened with
            // ShowDialog.
            OperationType = operationType;
            this.DialogResult = DialogResult.OK;
        }
    }
}
