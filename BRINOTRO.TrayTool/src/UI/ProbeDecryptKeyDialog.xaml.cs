/*
 * Asks for a decryption key in a password box and exposes it as ResultKey once confirmed; Enter
 * confirms and Escape cancels.
 */
using System.Windows;
using System.Windows.Input;

namespace BRINOTRO.TrayTool.UI;

public partial class ProbeDecryptKeyDialog : Window
{
    public string ResultKey { get; private set; } = string.Empty;

    public ProbeDecryptKeyDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        Loaded += (_, _) => KeyBox.Focus();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // An empty password keeps the dialog open, so ResultKey is only ever set to a non-empty
        // key.
        if (string.IsNullOrEmpty(KeyBox.Password)) return;
        ResultKey     = KeyBox.Password;
        DialogResult  = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)  BtnOk_Click(sender, new RoutedEventArgs());
        if (e.Key == Key.Escape)  Close();
    }
}
