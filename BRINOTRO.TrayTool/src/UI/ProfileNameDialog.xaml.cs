/*
 * Prompts for a profile name, prefilled with a default that is focused and fully selected on load,
 * and returns the trimmed name in ResultName when confirmed with OK or Enter.
 */
using System.Windows;
using System.Windows.Input;

namespace BRINOTRO.TrayTool.UI;

public partial class ProfileNameDialog : Window
{
    public string ResultName { get; private set; } = "";

    public ProfileNameDialog(string title, string defaultName, string hint)
    {
        InitializeComponent();
        Title             = title;
        TitleText.Text    = title;
        HintText.Text     = hint;
        NameBox.Text      = defaultName;
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Blank or whitespace-only names are ignored without closing; Escape or Cancel closes with
        // ResultName still empty.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) return;
        ResultName   = NameBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) OnOk(sender, new RoutedEventArgs());
        if (e.Key == Key.Escape) Close();
    }
}
