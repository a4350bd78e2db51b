using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;

namespace BRINOTRO.TrayTool.UI;

// The window's view, built in code from the named-element fields that DiagnosticsWindow.xaml.cs
// declares in layout order: each becomes its control; a field named <Type><Section>_<Name>
// (BtnA_IpcPing, DgPro10_Members) opens or continues the tab of its section, a TabItem field is
// the tab of the section after it, and a field without a section stays where the last one was.
// A ScrollViewer or Border holds the field after it. Each handler named <Field>_<Event> is wired
// to that field's event; a <Name>_Click handler with no field gets a button of that name.
public partial class DiagnosticsWindow
{
    private readonly TextBlock TxtI_ChannelSummary = new() { Name = nameof(TxtI_ChannelSummary) };
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Title = "BRINOTRO Diagnostics";
        Width = 1280;
        Height = 860;
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        var fields = GetType().GetFields(Inst)
            .Where(f => f.IsAssembly && typeof(FrameworkElement).IsAssignableFrom(f.FieldType))
            .OrderBy(f => f.MetadataToken).ToList();
        var byName = new Dictionary<string, FrameworkElement>();
        foreach (var f in fields)
        {
            var el = (FrameworkElement)Activator.CreateInstance(f.FieldType)!;
            el.Name = f.Name;
            el.Margin = new Thickness(3);
            if (el is ContentControl cc and not TabItem and not ScrollViewer) cc.Content = f.Name;
            f.SetValue(this, byName[f.Name] = el);
        }

        var top = new WrapPanel();
        var log = new DockPanel { Width = 460 };
        var logBar = new WrapPanel();
        DockPanel.SetDock(logBar, Dock.Top);
        log.Children.Add(logBar);
        var tabs = new Dictionary<string, Panel>();
        Panel? current = null;
        string? key = null;
        Decorator? holderB = null;
        ScrollViewer? holderS = null;
        bool footer = false;
        Panel NewTab(string header)
        {
            var panel = new WrapPanel();
            MainTabs.Items.Add(new TabItem { Header = header, Content = new ScrollViewer { Content = panel } });
            return panel;
        }
        foreach (var f in fields)
        {
            var el = byName[f.Name];
            if (el == MainTabs) continue;
            footer |= f.Name == nameof(ChkAutoScroll);
            if (holderS != null) { holderS.Content = el; holderS = null; }
            else if (holderB != null) { holderB.Child = el; holderB = null; }
            else if (el is TabItem ti)
            {
                ti.Header = f.Name.Replace("Tab", "");
                ti.Content = new ScrollViewer { Content = current = new WrapPanel() };
                MainTabs.Items.Add(ti);
                key = null;
                continue;
            }
            else
            {
                var k = SectionOf(f.Name);
                if (!footer && k != null && k != key)
                {
                    if (key == null && current != null) tabs[k] = current;
                    else current = tabs.TryGetValue(k, out var p) ? p : tabs[k] = NewTab(k);
                    key = k;
                }
                if (f.Name == nameof(LogScroller)) log.Children.Add(el);
                else (footer ? logBar : current ?? top).Children.Add(el);
            }
            if (el is ScrollViewer sv) { holderS = sv; sv.MaxHeight = f.Name == nameof(LogScroller) ? double.PositiveInfinity : 240; }
            else if (el is Border b) { holderB = b; b.MinWidth = b.MinHeight = 10; }
        }
        if (SpryChannelList.Parent is Panel ip) ip.Children.Insert(ip.Children.IndexOf(SpryChannelList), TxtI_ChannelSummary);

        // Handlers: <Field>_<Event>, three that follow no such name, and buttons for the rest.
        foreach (var m in GetType().GetMethods(Inst).Where(m => m.DeclaringType == typeof(DiagnosticsWindow) && m.GetParameters().Length == 2))
        {
            int cut = m.Name.LastIndexOf('_');
            if (cut <= 0 || m.GetParameters()[0].ParameterType != typeof(object)) continue;
            string target = m.Name[..cut], evName = m.Name[(cut + 1)..];
            if (target == "TitleBar") Wire(top, "MouseLeftButtonDown", m);
            else if (target == "BtnJ_CdKey") Wire(TxtJ_CdKeyInput, "TextChanged", m);
            else if (evName == "Changed" && byName.TryGetValue(target, out var tg)) { Wire(tg, "Checked", m); Wire(tg, "Unchecked", m); }
            else if (byName.TryGetValue(target, out var el)) Wire(el, evName, m);
            else if (evName == "Click" && SectionOf(target) is { } k && tabs.TryGetValue(k, out var panel))
                foreach (var tag in target == "BtnPro9_SyncMode" ? Enum.GetNames(typeof(TTNet.Sync.WindowSyncMode)) : new[] { "" })
                {
                    var btn = new Button { Name = target, Content = target + (tag == "" ? "" : ":" + tag), Tag = tag == "" ? null : tag, Margin = new Thickness(3) };
                    Wire(btn, "Click", m);
                    panel.Children.Add(btn);
                    if (target.StartsWith("BtnF_Task"))
                        LstF_Tasks.SelectionChanged += (_, _) => btn.Tag = (LstF_Tasks.SelectedItem as CronTaskViewModel)?.TaskId;
                }
        }

        foreach (var (combo, items) in new[]
        {
            (K_TagFilter, new[] { "" }.Concat(Enum.GetNames<TTNetTag>()).Select(n => (n == "" ? "*" : n, n))),
            (K_LevelFilter, Enum.GetValues<TTNetLogLevel>().Select(l => (l.ToString(), ((int)l).ToString()))),
            (K_GlobalLevelPicker, Enum.GetValues<TTNetLogLevel>().Select(l => (l.ToString(), ((int)l).ToString()))),
            (TtsMTestEmotionCombo, new[] { "neutral", "happy", "sad", "angry", "think", "surprise" }.Select(n => (n, n))),
            (CmbPro13_Template, TTNetConfigTemplateService.TemplateNames.Select(n => (n, n))),
        })
            foreach (var (text, tag) in items) combo.Items.Add(new ComboBoxItem { Content = text, Tag = tag });

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(log, Dock.Right);
        root.Children.Add(top);
        root.Children.Add(log);
        root.Children.Add(MainTabs);
        Content = root;
    }

    private static string? SectionOf(string name)
    {
        var m = Regex.Match(name, "^(?:[A-Z][a-z]+)?([A-Z][A-Za-z0-9]*)_");
        return m.Success ? m.Groups[1].Value : null;
    }

    private void Wire(FrameworkElement el, string evName, MethodInfo m)
    {
        var ev = el.GetType().GetEvent(evName);
        ev?.AddEventHandler(el, Delegate.CreateDelegate(ev.EventHandlerType!, this, m));
    }

    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) { }
    void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) { }
}
