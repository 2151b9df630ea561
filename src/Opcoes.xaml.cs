/*
 * Options window of the game client. Main.exe reads its options as DWORD values from the current
 * user's registry key below; the window shows the stored values on opening and Salvar writes all
 * four back.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace LauncherMU
{
    public partial class Opcoes : Window
    {
        private const string ConfigKey = @"Software\Webzen\Mu\Config";

        public Opcoes()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A missing key or value shows its default: 800x600, windowed, music on, sound on.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigKey))
            {
                // Resolution is the index into the ComboBox items, 640x480 to 1280x1024 (0 to 3).
                int resolution = ReadDword(key, "Resolution", 1);
                comboResolucao.SelectedIndex = resolution >= 0 && resolution < comboResolucao.Items.Count ? resolution : 1;
                checkModoJanela.IsChecked = ReadDword(key, "WindowMode", 1) == 1;
                checkMusica.IsChecked = ReadDword(key, "MusicOnOff", 1) == 1;
                checkSom.IsChecked = ReadDword(key, "SoundOnOff", 1) == 1;
            }
        }

        static int ReadDword(RegistryKey key, string name, int defaultValue)
        {
            object value = key != null ? key.GetValue(name) : null;
            return value is int ? (int)value : defaultValue;
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ConfigKey))
                {
                    key.SetValue("Resolution", comboResolucao.SelectedIndex, RegistryValueKind.DWord);
                    key.SetValue("WindowMode", checkModoJanela.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("MusicOnOff", checkMusica.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("SoundOnOff", checkSom.IsChecked == true ? 1 : 0, RegistryValueKind.DWord);
                }
                Close();
            }
            catch (Exception ex)
            {
                // Em caso de falha a janela continua aberta para nova tentativa.
                MessageBox.Show("Erro ao salvar as configurações: " + ex.Message);
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
