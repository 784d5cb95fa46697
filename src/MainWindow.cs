/*
 * Builds the single window in code and sends every button through Run. Run disables all four
 * buttons, awaits the action, shows any exception's message in an error box, then resets the
 * buttons from the client's sign-in state. FillList reads releases from the shared CatalogClient
 * and tags each row with its ModRelease, and InstallSelected and ShowInstalled cast that tag back,
 * so rows must only come from FillList. Online, the list stays empty until sign-in; offline, it
 * fills when the window is first shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HzTools
{
    /// <summary>
    /// The program's one screen, built in code: the catalog's releases with their installed
    /// versions, and the buttons that read the catalog, install and, online, sign in and out.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        private const string Caption = "OBLERO Tools";
        private readonly CatalogClient catalog;
        private readonly ModInstaller installer;
        /// <summary>
        /// MultiSelect is off, so InstallSelected only ever looks at SelectedItems[0].
        /// HideSelection is false so the chosen row stays marked while a button has focus.
        /// </summary>
        private readonly ListView list = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
        private readonly TextBox login = new TextBox { Width = 140 };
        private readonly TextBox key = new TextBox { Width = 140, UseSystemPasswordChar = true };
        private readonly Button signIn = new Button { Text = "Entrar", AutoSize = true };
        private readonly Button signOut = new Button { Text = "Sair", AutoSize = true };
        private readonly Button refresh = new Button { Text = "Atualizar catálogo", AutoSize = true };
        private readonly Button install = new Button { Text = "Instalar", AutoSize = true };

        public MainWindow(CatalogClient catalog, string modsDir)
        {
            this.catalog = catalog;
            installer = new ModInstaller(catalog, modsDir);
            Text = Caption;
            ClientSize = new Size(860, 420);
            list.Columns.Add("Mod", 300);
            list.Columns.Add("Versão", 120);
            list.Columns.Add("Instalada", 120);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // The sign-in controls are placed on the form only online. Offline, signIn and signOut
            // still exist and EnableButtons still sets them, but they are never shown.
            if (catalog.IsOnline)
            {
                bar.Controls.AddRange(new Control[] { new Label { Text = "Conta", AutoSize = true }, login, new Label { Text = "Chave", AutoSize = true }, key, signIn, signOut });
            }
            bar.Controls.AddRange(new Control[] { refresh, install });
            // Docking runs from the last control added, so the list fills what the bars leave.
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(new Label { Text = "Pasta dos mods: " + installer.Root, Dock = DockStyle.Bottom, AutoSize = true });

            // A successful sign-in refreshes the list at once. If that read then fails, the error
            // is shown while the client already counts as signed in.
            signIn.Click += async (sender, e) => await Run(async () => { await catalog.SignInAsync(login.Text, key.Text); await FillList(); });
            // Clearing the rows means no release read under the old session stays selectable for
            // install.
            signOut.Click += async (sender, e) => await Run(() => { catalog.SignOut(); list.Items.Clear(); return Task.CompletedTask; });
            refresh.Click += async (sender, e) => await Run(FillList);
            install.Click += async (sender, e) => await Run(InstallSelected);
            // Offline there is no sign-in step, so the catalog is read once the window first
            // appears.
            if (!catalog.IsOnline) { Shown += async (sender, e) => await Run(FillList); }
            EnableButtons();
        }

        /// <summary>
        /// Runs one action on the UI thread with the buttons disabled, and shows its error.
        /// </summary>
        private async Task Run(Func<Task> action)
        {
            // The handlers await, which returns control to the message loop; disabling every
            // button stops a second click from starting another action meanwhile.
            foreach (Button button in new[] { signIn, signOut, refresh, install }) { button.Enabled = false; }
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached after success and after a caught failure alike, so refresh and install
            // always come back enabled.
            EnableButtons();
        }

        private void EnableButtons()
        {
            refresh.Enabled = install.Enabled = true;
            // A 401 from the service signs the client out, so this is read after every action.
            signIn.Enabled = !catalog.IsSignedIn;
            signOut.Enabled = catalog.IsSignedIn;
        }

        private async Task FillList()
        {
            // The old rows are cleared only after the read succeeds, so a failed read leaves the
            // previous list in place.
            List<ModRelease> mods = await catalog.ReadModsAsync();
            list.Items.Clear();
            foreach (ModRelease mod in mods)
            {
                // The Installed cell starts empty, and ShowInstalled fills it from what the
                // installer reports for that release.
                ShowInstalled(list.Items.Add(new ListViewItem(new[] { mod.Name, mod.Version, "" }) { Tag = mod }));
            }
        }

        private async Task InstallSelected()
        {
            // An empty selection is not an error; Run still re-enables the buttons afterwards.
            if (list.SelectedItems.Count == 0) { return; }
            ListViewItem row = list.SelectedItems[0];
            await installer.InstallAsync((ModRelease)row.Tag);
            ShowInstalled(row);
        }

        private void ShowInstalled(ListViewItem row)
        {
            InstalledRelease installed = installer.ReadInstalled((ModRelease)row.Tag);
            // A null result shows as an empty cell, the same as a row never installed.
            row.SubItems[2].Text = installed == null ? "" : installed.Version;
        }
    }
}
