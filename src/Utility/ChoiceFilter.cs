using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TVBrowser.Utility;

// A single one of the things a region or a group can be filtered to
public sealed partial class FilterChoice(string code, string name, string label, bool isChecked) : ObservableObject
{
    public string Code { get; } = code;
    public string Name { get; } = name;

    // The text shown for it in the list
    public string Label { get; } = label;

    /// <summary>
    /// Toggling this raises PropertyChanged, which ChoiceFilter turns into a saved preference
    /// unless it's making the change itself.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked = isChecked;
}

// A filter that's a checklist, showing the whole list at once instead of one thing at a time.
// The preference isn't stored as the few of them that are left out but as the ones there are,
// so coming back after a change to the list keeps what was kept and shows what's new unchecked.

public sealed partial class ChoiceFilter : ObservableObject
{
    private readonly string           _allText, _noneText, _plural;
    private readonly Action<string>   _save;
    private readonly char             _separator;

    // null is all of them.
    private HashSet<string>? _preference;
    private bool _updating;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasChoices))]
    private IReadOnlyList<FilterChoice> _choices = [];

    public ChoiceFilter(string? saved, string allText, string noneText, string plural, Action<string> save, char separator = ',')
    {
        _allText = allText; _noneText = noneText; _plural = plural;
        _save    = save;    _separator = separator;

        // "" means all are kept and "-" means none, matching what Save writes, so an empty list
        // and no preference aren't confused.
        _preference = saved switch
        {
            null or ""                         => null,
            "-"                                => [],
            var text                           => [.. text.Split(separator,
                                                   StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
        };
    }

    public event EventHandler? Changed;

    // With a single choice to make there's nothing to filter by
    public bool HasChoices => Choices.Count > 1;

    // The codes that are kept, or null when the filter doesn't apply
    public HashSet<string>? Active => HasChoices && _preference is not null
        ? [.. Choices.Where(c => c.IsChecked).Select(c => c.Code)]
        : null;

    public string Text
    {
        get
        {
            var picked = Choices.Where(c => c.IsChecked).ToList();

            // Having everything ticked shows the all text even when the preference lists codes,
            // such as after Include added the last missing one.
            if (_preference is null || picked.Count == Choices.Count)
                return _allText;

            return picked.Count switch
            {
                0 => _noneText,
                1 => picked[0].Name,
                2 => $"{picked[0].Name}, {picked[1].Name}",
                _ => $"{picked.Count} {_plural}"
            };
        }
    }

    // Where the list gets filled in with how many of each there are. The count is in the label,
    // not in the code, so the code still matches what was saved.
    public void Update(IEnumerable<(string Code, string Name, int Count)> items)
        => UpdateLabeled(items.Select(i => (i.Code, i.Name, $"{i.Name} ({i.Count:N0})")));

    public void UpdateLabeled(IEnumerable<(string Code, string Name, string Label)> items)
    {
        // Codes the preference names but the new items don't have stay in it, so a region that's
        // missing for a while comes back checked.
        var choices = items.Select(i => new FilterChoice(i.Code, i.Name, i.Label, _preference is null || _preference.Contains(i.Code))).ToList();

        foreach (var choice in choices)
            choice.PropertyChanged += Choice_PropertyChanged;

        // Guards Choice_PropertyChanged while the list is replaced, so setting up doesn't count as
        // the user choosing.
        _updating = true;
        Choices  = choices;
        _updating = false;

        // The text depends on the new choices too
        OnPropertyChanged(nameof(Text));
    }

    private void Choice_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_updating || sender is not FilterChoice choice || e.PropertyName != nameof(FilterChoice.IsChecked))
            return;

        // The first untick turns "all" into an explicit set of every current code, so that
        // removing one leaves the others.
        var preference = _preference ??= [.. Choices.Select(c => c.Code)];

        if (choice.IsChecked) preference.Add(choice.Code); else preference.Remove(choice.Code);

        // Everything being checked again is stored simply as having nothing left out
        _preference = Choices.All(c => preference.Contains(c.Code)) ? null : preference;

        OnChanged();
    }

    [RelayCommand]
    private void CheckAll() => SetAll(true);

    [RelayCommand]
    private void CheckNone() => SetAll(false);

    private void SetAll(bool isChecked)
    {
        // Ticking all again goes back to null, so later additions to the list also show as
        // checked.
        _preference = isChecked ? null : [];

        _updating = true;
        foreach (var c in Choices)
            c.IsChecked = isChecked;
        _updating = false;

        OnChanged();
    }

    // Adds a code to a preference that leaves some out, so it's kept from now on
    public void Include(string code)
    {
        // Only a preference that leaves some out changes; under null the code is already included.
        if (_preference is null || !_preference.Add(code))
            return;

        Save();
    }

    /// <summary>
    /// Codes are sorted so that the same choice always saves as the same text.
    /// </summary>
    private void Save()
        => _save(_preference is null ? "" : _preference.Count == 0 ? "-" : string.Join(_separator, _preference.OrderBy(c => c)));

    private void OnChanged()
    {
        Save();
        OnPropertyChanged(nameof(Text));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
