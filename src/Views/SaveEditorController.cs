/*
 * Backs the save editor's lists with bindable rows and builds their templates from XAML text.
 * ItemRow wraps one Item and keeps an editable copy of its count, level, removal and gem effects,
 * and FlagRow does the same for one on/off Flag. Each edit raises PropertyChanged for the names
 * that depend on it, then calls the changed callback given by the row's owner. RowCommand turns
 * row actions into button commands whose enabled state is re-read only when Raise is called.
 * SaveEditorXaml parses the templates at run time, and their bindings name row properties as plain
 * strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BloodborneLauncher.Core;
using WinText = System.Windows.Controls.TextBox;
using static BloodborneLauncher.Core.SaveEditor;

namespace BloodborneLauncher.Views;

// Command the moment it is created, for the buttons in a row that repeats hundreds of times.
internal sealed class RowCommand : ICommand
{
    readonly Action _run;
    readonly Func<bool>? _canRun;
    /// <summary>
    /// With no predicate, CanExecute returns true, so the button stays enabled.
    /// </summary>
    public RowCommand(Action run, Func<bool>? can = null) { _run = run; _canRun = can; }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canRun?.Invoke() ?? true;
    public void Execute(object? parameter) => _run();
    /// <summary>
    /// Nothing re-queries CanExecute on its own here, so the owner must call Raise after any state
    /// that the predicate reads has changed.
    /// </summary>
    public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

// What the row templates bind to.
internal abstract class RowBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// One event goes out per name. Callers list every computed property that depends on the field
    /// they changed, because nothing tracks those dependencies.
    /// </summary>
    protected void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

internal sealed class ItemRow : RowBase
{
    public const int MaxGemEffects = 3;
    public Item Item { get; }
    public string NewText => Localization.T("New");
    public Visibility NewVisibility => IsPending ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A preview name replaces the item's own name. Pending rows with a count above one get a
    /// suffix, so a pending item with count 3 reads "Name × 3".
    /// </summary>
    public string Title =>
        (_previewName ?? Item.Name ?? Localization.T("Unnamed item")) +
        (IsPending && Item.Count > 1 ? " × " + Item.Count : "");
    /// <summary>
    /// For a gem, a previewed cursed value is swapped in through a copy made by the with
    /// expression. For other items, any nonzero Section adds the "Key item" prefix before the ID.
    /// </summary>
    public string Meta => Item.Gem is Gem gem
        ? GemMeta(_previewCursed is { } cursed ? gem with { Cursed = cursed } : gem)
        : (Item.Section == 0 ? "" : Localization.T("Key item") + " · ") + Localization.T("Item ID") + " " + Item.Number;
    public bool IsKey => Item.Section is 1 or 2;
    public bool Locked => Item.Locked;
    ImageSource? _icon;
    bool _iconAsked;
    string? _previewName;
    bool? _previewCursed;
    public ImageSource? Icon
    {
        get
        {
            // The first read starts a background load and returns null. The binding then picks up
            // the icon when FetchIcon raises Icon. Later reads never load again, even if that load
            // found nothing.
            if (!_iconAsked) { _iconAsked = true; FetchIcon(); }
            return _icon;
        }
    }

    /// <summary>
    /// The decode runs on the thread pool. The await resumes on the context that read Icon, so the
    /// property change is raised there.
    /// </summary>
    async void FetchIcon()
    {
        var path = Item.Icon;
        _icon = await Task.Run(() => LoadIcon(path));
        // A null result raises nothing, and the row simply stays without an icon.
        if (_icon is not null) Raise(nameof(Icon));
    }

    // What a gem holds, or what a weapon holds.
    public string? Details
    {
        // A gem lists its working effects, not the saved ones, one per line. A weapon lists each
        // socket's gem, or its shape as empty. Anything else gets an empty string rather than
        // null.
        get
        {
            if (Item.Gem is not null) return string.Join("\n", _effects.Select(e => e.Text ?? Localization.T("Hidden effect")));
            return Item.Sockets is { Length: > 0 } s
                ? string.Join("  ·  ", s.Select(x => x.Gem ?? string.Format(Localization.T("{0} slot, empty"), ShapeName(x.Shape))))
                : "";
        }
    }

    /// <summary>
    /// The null-forgiving operator relies on Details returning a string on every path. An empty
    /// string collapses the text block.
    /// </summary>
    public Visibility DetailsVisibility => Details!.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// In ItemTemplate this drives the Remove button, so a locked item offers no removal.
    /// </summary>
    public Visibility CountVisibility => Locked ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The count box is hidden for locked items, pending items and every gem, so these counts can't
    /// be typed.
    /// </summary>
    public Visibility CountBoxVisibility => Locked || IsPending || Item.Gem is not null
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Only Type 1 gems can be edited, and only once they are no longer pending.
    /// </summary>
    public bool CanEditGem => !IsPending && Item.Gem is { Type: 1 };
    public Visibility GemEditVisibility => CanEditGem ? Visibility.Visible : Visibility.Collapsed;
    public string EditGemText => Localization.T("Edit effects");
    // Any gem copies; a blood gem and a rune alike.
    public Visibility GemCopyVisibility => !IsPending && Item.Gem is Gem ? Visibility.Visible : Visibility.Collapsed;
    public string CopyGemText => Localization.T("Copy");
    /// <summary>
    /// This is the working list of effects; the gem's saved list stays on Item.Gem.
    /// </summary>
    IReadOnlyList<GemEffect> _effects;

    public IReadOnlyList<GemEffect> Effects
    {
        get => _effects;
        set
        {
            // ToArray takes a copy, so later changes to the caller's list don't alter the row
            // behind its back.
            _effects = value.ToArray();
            Raise(nameof(Effects), nameof(Details), nameof(DetailsVisibility), nameof(Changed));
            _changed();
        }
    }

    /// <summary>
    /// Only effect Ids are compared, in order, so swapping two effects counts as a change.
    /// </summary>
    public bool GemChanged => !IsPending && !_removed && Item.Gem is not null &&
        !_effects.Select(e => e.Id).SequenceEqual(Item.Gem.Effects.Select(e => e.Id));

    static string GemMeta(Gem gem)
    {
        // Sort 1 or 2 wins over Type. Otherwise Type 2 is a rune and any other type is a blood
        // gem, so Type 2 with Sort 0 reads "Rune".
        var parts = new List<string> { gem.Sort switch { 1 => Localization.T("Caryll rune"), 2 => Localization.T("Oath rune"), _ => gem.Type == 2 ? Localization.T("Rune") : Localization.T("Blood gem") } };
        if (gem.Type == 1) parts.Add(ShapeName(gem.Shape));
        if (gem.Cursed) parts.Add(Localization.T("Cursed"));
        // A host numbered 1000 is shown as the Memory Altar. A host with no name is shown as "a
        // weapon", giving for example "Blood gem · Radial · Cursed · In a weapon".
        if (gem.SocketedIn is { } g) parts.Add(string.Format(Localization.T("In {0}"), g.Number == 1000 ? Localization.T("Memory Altar") : g.Name ?? Localization.T("a weapon")));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Only these five codes have names; any other value reads "Unknown shape".
    /// </summary>
    public static string ShapeName(int shape) => shape switch
    {
        1 => Localization.T("Radial"),
        2 => Localization.T("Triangle"),
        4 => Localization.T("Waning"),
        8 => Localization.T("Circle"),
        63 => Localization.T("Droplet"),
        _ => Localization.T("Unknown shape"),
    };

    // One gem, shown as the preview reads it. It changes what the row shows and nothing more.
    public void ShowPreview(BloodborneLauncher.Core.SaveEditor.GemPreview preview)
    {
        // Only the display fields change. The effects, count and Changed state are left untouched.
        _previewName = preview.Name;
        _previewCursed = preview.Cursed;
        // Setting _iconAsked stops a later first read of Icon from starting a load that would
        // overwrite the preview icon. This icon loads at once on the calling thread.
        _iconAsked = true;
        _icon = LoadIcon(preview.Icon);
        Raise(nameof(Title), nameof(Meta), nameof(Icon));
    }

    // Decodes on the thread that asked and freezes the result, so any thread may use it.
    internal static ImageSource? LoadIcon(string? path)
    {
        // An empty path or a missing file returns null without opening anything, and any decode
        // error below also returns null.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, before the using statement closes the
            // stream. Decoding to 44 pixels wide matches the 44 pixel image in ItemTemplate, and
            // the height follows the image's aspect ratio.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 44;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // A frozen bitmap can be made on the pool thread and then drawn by the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception) { return null; }
    }

    // Which heading the list gives this row, and in what order the headings come.
    public string Group => IsKey ? Localization.T("Key items") : Item.Gem?.Type == 2 ? Localization.T("Runes") : KindLabel(Item.Kind);
    public string Kind => Item.Kind;

    public static string KindLabel(string kind) => kind switch
    {
        "goods" => Localization.T("Goods"),
        "weapon" => Localization.T("Weapons"),
        "armor" => Localization.T("Armor"),
        "accessory" => Localization.T("Accessories"),
        "gem" => Localization.T("Gems"),
        _ => Localization.T("Items"),
    };

    /// <summary>
    /// The headings sort goods 0, weapons 1, armor 2, accessories 3, gems 4, key items 5, and any
    /// other kind last at 6.
    /// </summary>
    public int Order => IsKey ? 5 : Item.Kind switch { "goods" => 0, "weapon" => 1, "armor" => 2, "accessory" => 3, "gem" => 4, _ => 6 };

    public bool HasLevel => Item.Level is not null;
    /// <summary>
    /// When MaxLevel is null, the lifted comparison is false, so the level can't be edited.
    /// </summary>
    public bool CanEditLevel => !IsPending && Item.Level is not null && Item.MaxLevel > 0;
    public Visibility LevelVisibility => HasLevel ? Visibility.Visible : Visibility.Collapsed;
    public string LevelText => "+" + _level;
    public bool CountEnabled => !_removed;
    public string RemoveText => _removed ? Localization.T("Undo") : Localization.T("Remove");

    string _count;
    /// <summary>
    /// A number above 99 becomes "99", so "150" is stored as "99". Blank text, letters, zero and
    /// negative numbers are kept as typed, so CountValid can flag them.
    /// </summary>
    public string Count { get => _count; set { _count = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v > MaxCount ? MaxCount.ToString(CultureInfo.InvariantCulture) : value; Raise(nameof(Count), nameof(CountValid), nameof(Changed)); _changed(); } }
    int _level;
    readonly Action _changed;
    /// <summary>
    /// Passing removePending marks the row as pending. The Remove button then calls that action
    /// instead of toggling Removed.
    /// </summary>
    public ItemRow(Item item, Action changed, Action<ItemRow>? editGem = null, Action<ItemRow>? copyGem = null, Action? removePending = null)
    {
        Item = item;
        _changed = changed;
        IsPending = removePending is not null;
        _count = item.Count.ToString(CultureInfo.InvariantCulture);
        _level = item.Level ?? 0;
        _effects = item.Gem?.Effects ?? [];
        // The CanExecute predicates keep the level within 0 to MaxLevel; the Level setter itself
        // takes any value.
        LevelDown = new RowCommand(() => Level--, () => CanEditLevel && !Removed && Level > 0);
        LevelUp = new RowCommand(() => Level++, () => CanEditLevel && !Removed && Item.MaxLevel is { } max && Level < max);
        RemoveCommand = new RowCommand(() => { if (removePending is not null) removePending(); else Removed = !Removed; });
        EditGemCommand = new RowCommand(() => editGem?.Invoke(this), () => CanEditGem && !Removed);
        CopyGemCommand = new RowCommand(() => copyGem?.Invoke(this), () => !IsPending && Item.Gem is not null && !Removed);
    }

    bool _removed;
    public bool IsPending { get; }
    const int MaxCount = 99;
    public RowCommand LevelDown { get; }
    public RowCommand LevelUp { get; }
    public RowCommand RemoveCommand { get; }
    public RowCommand EditGemCommand { get; }
    public RowCommand CopyGemCommand { get; }
    /// <summary>
    /// An equal value returns early, so no change callback fires. Otherwise the commands are raised
    /// so the +/− buttons re-check the bounds.
    /// </summary>
    public int Level { get => _level; set { if (value == _level) return; _level = value; Raise(nameof(Level), nameof(LevelText), nameof(Changed)); RaiseLevelCommands(); _changed(); } }
    /// <summary>
    /// There is no equality check here, so each set raises and calls the callback. The gem buttons
    /// are re-evaluated too, because their predicates read Removed.
    /// </summary>
    public bool Removed { get => _removed; set { _removed = value; Raise(nameof(Removed), nameof(CountEnabled), nameof(RemoveText), nameof(Changed)); RaiseLevelCommands(); _changed(); } }
    void RaiseLevelCommands() { LevelDown.Raise(); LevelUp.Raise(); EditGemCommand.Raise(); CopyGemCommand.Raise(); }
    /// <summary>
    /// A removed row's count is always valid. Any other row needs a whole number of at least 1.
    /// </summary>
    public bool CountValid => _removed || int.TryParse(_count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1;
    /// <summary>
    /// This throws on text that won't parse. Describe reads it only after CountChanged, which has
    /// already parsed the count.
    /// </summary>
    public int CountNumber => int.Parse(_count, CultureInfo.InvariantCulture);
    public bool CountChanged => !IsPending && !_removed && int.TryParse(_count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n != Item.Count;
    public bool LevelChanged => !IsPending && !_removed && Item.Level is not null && _level != Item.Level;
    /// <summary>
    /// Pending and removed rows always count as changed. An invalid count does too, so the bar
    /// marks a row that still needs fixing.
    /// </summary>
    public bool Changed => IsPending || _removed || CountChanged || LevelChanged || GemChanged || !CountValid;

    /// <summary>
    /// A removed row reports only its removal. Pending rows report nothing here, because each
    /// change test excludes them. An example line is "Name: 5 → 20", using the current culture's
    /// digit grouping.
    /// </summary>
    public IEnumerable<string> Describe()
    {
        if (_removed) yield return Localization.T("Remove") + ": " + Title;
        else
        {
            if (CountChanged) yield return Title + ": " + Item.Count.ToString("N0") + " → " + CountNumber.ToString("N0");
            if (LevelChanged) yield return Title + ": +" + Item.Level + " → +" + _level;
            // An effect with no text is listed by its numeric Id.
            if (GemChanged) yield return Title + ": " + string.Join(", ", _effects.Select(e => e.Text ?? e.Id.ToString(CultureInfo.InvariantCulture)));
        }
    }
}

internal sealed class FlagRow : RowBase
{
    readonly Action _changed;
    public Flag Flag { get; }
    /// <summary>
    /// Only ending flags are passed through Localization; other labels and groups show as stored.
    /// </summary>
    public string Label => Flag.Kind == "ending" ? Localization.T(Flag.Label) : Flag.Label;
    public string Group => Flag.Kind == "ending" ? Localization.T(Flag.Group) : Flag.Group;

    public FlagRow(Flag flag, Action changed)
    {
        Flag = flag;
        _on = flag.On;
        _changed = changed;
    }

    bool _on;
    /// <summary>
    /// Setting the same value does nothing, so toggling the switch only fires when the state really
    /// changes.
    /// </summary>
    public bool On { get => _on; set { if (_on == value) return; _on = value; Raise(nameof(On), nameof(Changed)); _changed(); } }
    /// <summary>
    /// The value is compared with the flag's loaded state, so switching back clears the change.
    /// </summary>
    public bool Changed => _on != Flag.On;
}

internal static class SaveEditorXaml
{
    /// <summary>
    /// XamlReader.Parse gets no surrounding document, so each root element repeats these
    /// namespaces. The ui prefix is needed for the Button, TextBox and ToggleSwitch elements.
    /// </summary>
    const string Header = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                          "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
                          "xmlns:ui=\"http://schemas.lepo.co/wpfui/2022/xaml\"";

    /// <summary>
    /// The cast throws if the parsed root isn't a T.
    /// </summary>
    static T Parse<T>(string xaml) => (T)XamlReader.Parse(xaml);

    /// <summary>
    /// Being an interpolated verbatim string, the markup braces are doubled, so {{Binding Icon}}
    /// reaches the parser as {Binding Icon}. The level and gem panels share column 2, and their
    /// visibilities decide which one shows.
    /// </summary>
    public static DataTemplate ItemTemplate() => Parse<DataTemplate>($@"<DataTemplate {Header}>
  <Border x:Name=""Bar"" Padding=""10,6,22,6"" BorderThickness=""3,0,0,0"" BorderBrush=""Transparent"">
    <Grid>
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width=""52""/><ColumnDefinition Width=""*""/><ColumnDefinition Width=""Auto""/><ColumnDefinition Width=""116""/><ColumnDefinition Width=""92""/>
      </Grid.ColumnDefinitions>
      <Border Width=""44"" Height=""44"" CornerRadius=""6"" VerticalAlignment=""Center"" HorizontalAlignment=""Left"" Background=""#18000000"">
        <Image x:Name=""Icon"" Source=""{{Binding Icon}}"" Width=""44"" Height=""44"" RenderOptions.BitmapScalingMode=""HighQuality""/>
      </Border>
      <StackPanel Grid.Column=""1"" VerticalAlignment=""Center"" Margin=""0,0,12,0"">
        <TextBlock Text=""{{Binding NewText}}"" Visibility=""{{Binding NewVisibility}}"" Style=""{{DynamicResource StatLabel}}""/>
        <TextBlock x:Name=""Title"" Text=""{{Binding Title}}"" ToolTip=""{{Binding Title}}"" TextTrimming=""CharacterEllipsis"" Style=""{{DynamicResource RowTitle}}""/>
        <TextBlock Text=""{{Binding Meta}}"" TextTrimming=""CharacterEllipsis"" Style=""{{DynamicResource StatLabel}}""/>
        <TextBlock Text=""{{Binding Details}}"" Visibility=""{{Binding DetailsVisibility}}"" TextWrapping=""Wrap"" Margin=""0,3,0,0"" Style=""{{DynamicResource Muted}}""/>
      </StackPanel>
      <StackPanel Grid.Column=""2"" Orientation=""Horizontal"" VerticalAlignment=""Center"" Margin=""0,0,14,0"" Visibility=""{{Binding LevelVisibility}}"">
        <ui:Button Content=""−"" Command=""{{Binding LevelDown}}"" Width=""28"" Height=""28"" Padding=""0"" AutomationProperties.Name=""Decrease weapon level""/>
        <TextBlock Text=""{{Binding LevelText}}"" Width=""42"" TextAlignment=""Center"" VerticalAlignment=""Center"" Style=""{{DynamicResource RowTitle}}""/>
        <ui:Button Content=""+"" Command=""{{Binding LevelUp}}"" Width=""28"" Height=""28"" Padding=""0"" AutomationProperties.Name=""Increase weapon level""/>
      </StackPanel>
      <StackPanel Grid.Column=""2"" Orientation=""Horizontal"" VerticalAlignment=""Center"" Margin=""0,0,14,0"" Visibility=""{{Binding GemCopyVisibility}}"">
        <ui:Button x:Name=""EditGem"" Content=""{{Binding EditGemText}}"" Command=""{{Binding EditGemCommand}}"" Visibility=""{{Binding GemEditVisibility}}""
                   Margin=""0,0,6,0"" Padding=""10,5"" AutomationProperties.Name=""Edit effects""/>
        <ui:Button x:Name=""CopyGem"" Content=""{{Binding CopyGemText}}"" Command=""{{Binding CopyGemCommand}}"" Padding=""10,5"" AutomationProperties.Name=""Copy""/>
      </StackPanel>
      <ui:TextBox x:Name=""CountBox"" Grid.Column=""3"" Text=""{{Binding Count, UpdateSourceTrigger=PropertyChanged}}"" IsEnabled=""{{Binding CountEnabled}}""
                  Visibility=""{{Binding CountBoxVisibility}}"" Padding=""8,5"" VerticalAlignment=""Center"" AutomationProperties.Name=""Count""/>
      <ui:Button Grid.Column=""4"" Content=""{{Binding RemoveText}}"" Command=""{{Binding RemoveCommand}}"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""
                 Visibility=""{{Binding CountVisibility}}"" Padding=""10,5"" Appearance=""Transparent""/>
    </Grid>
  </Border>
  <DataTemplate.Triggers>
    <DataTrigger Binding=""{{Binding Changed}}"" Value=""True"">
      <Setter TargetName=""Bar"" Property=""BorderBrush"" Value=""{{DynamicResource AccentTextFillColorPrimaryBrush}}""/>
    </DataTrigger>
    <DataTrigger Binding=""{{Binding CountValid}}"" Value=""False"">
      <Setter TargetName=""CountBox"" Property=""BorderBrush"" Value=""{{DynamicResource DangerTextBrush}}""/>
    </DataTrigger>
    <DataTrigger Binding=""{{Binding Removed}}"" Value=""True"">
      <Setter TargetName=""Title"" Property=""TextDecorations"" Value=""Strikethrough""/>
      <Setter TargetName=""Title"" Property=""Opacity"" Value=""0.55""/>
    </DataTrigger>
  </DataTemplate.Triggers>
</DataTemplate>");

    /// <summary>
    /// The TwoWay binding writes the switch back into FlagRow.On, which fires the row's change
    /// callback.
    /// </summary>
    public static DataTemplate FlagTemplate() => Parse<DataTemplate>($@"<DataTemplate {Header}>
  <Border x:Name=""Bar"" Padding=""12,5,22,5"" BorderThickness=""3,0,0,0"" BorderBrush=""Transparent"">
    <Grid>
      <TextBlock Text=""{{Binding Label}}"" TextTrimming=""CharacterEllipsis"" VerticalAlignment=""Center"" Margin=""0,0,70,0"" Style=""{{DynamicResource RowTitle}}""/>
      <ui:ToggleSwitch IsChecked=""{{Binding On, Mode=TwoWay}}"" HorizontalAlignment=""Right"" VerticalAlignment=""Center""
                       AutomationProperties.Name=""{{Binding Label}}""/>
    </Grid>
  </Border>
  <DataTemplate.Triggers>
    <DataTrigger Binding=""{{Binding Changed}}"" Value=""True"">
      <Setter TargetName=""Bar"" Property=""BorderBrush"" Value=""{{DynamicResource AccentTextFillColorPrimaryBrush}}""/>
    </DataTrigger>
  </DataTemplate.Triggers>
</DataTemplate>");

    /// <summary>
    /// Name binds to the group object that the list hands each heading, which carries the value
    /// returned by a row's Group.
    /// </summary>
    public static DataTemplate GroupHeaderTemplate() => Parse<DataTemplate>($@"<DataTemplate {Header}>
  <TextBlock Text=""{{Binding Name}}"" Margin=""12,16,0,6"" Style=""{{DynamicResource GroupHeader}}""/>
</DataTemplate>");

    // The gap is a margin of the container by the width of a scroll bar, so that a row's own right edge
    // lands where the bar starts. Selection puts a band behind the row and moves nothing else.
    public static Style RowStyle(double gutter, bool selectable = false) => Parse<Style>(
        $@"<Style {Header} TargetType=""ListBoxItem"">
  <Setter Property=""Focusable"" Value=""{(selectable ? "True" : "False")}""/>
  <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
  <Setter Property=""Template"">
    <Setter.Value>
      <ControlTemplate TargetType=""ListBoxItem"">
        <Border x:Name=""Chrome"" Margin=""0,0,{gutter.ToString(CultureInfo.InvariantCulture)},0"" BorderThickness=""0,0,0,1"" BorderBrush=""{{DynamicResource ControlStrokeColorDefaultBrush}}"" Background=""Transparent"">
          <Grid>
            <Border x:Name=""Picked"" Background=""{{DynamicResource AccentFillColorDefaultBrush}}"" Opacity=""0.22"" Visibility=""Collapsed""/>
            <ContentPresenter/>
          </Grid>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property=""IsMouseOver"" Value=""True"">
            <Setter TargetName=""Chrome"" Property=""Background"" Value=""{{DynamicResource SidebarItemHoverBrush}}""/>
          </Trigger>
          <Trigger Property=""IsSelected"" Value=""True"">
            <Setter TargetName=""Picked"" Property=""Visibility"" Value=""Visible""/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
}
