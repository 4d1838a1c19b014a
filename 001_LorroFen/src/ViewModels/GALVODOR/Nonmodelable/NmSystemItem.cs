using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Nonmodelable;

/// <summary>
/// A row of the system list the plan builds over - a folder in the
/// middle of it, or one system carrying elements.
/// </summary>
public sealed class NmSystemItem : ObservableObject {
    private readonly Action<NmSystemItem> _changed;
    private bool _isChecked = true;

    private string _name = string.Empty;

    private string _group = string.Empty;

    private int _count;

    private bool _isSection;

    /// <summary>
    /// Only the factories below build items; a section has no change callback.
    /// </summary>
    private NmSystemItem(Action<NmSystemItem> changed) {
        _changed = changed;
    }

    public static NmSystemItem Section(string title) {
        // Sections start checked like systems and never report a check change.
        return new NmSystemItem(null) { Name = title, IsSection = true };
    }

    public static NmSystemItem ForSystem(string name, string group, int count,
        Action<NmSystemItem> changed) {
        return new NmSystemItem(changed) { Name = name, Group = group, Count = count };
    }

    public string Name {
        get => _name;
        private set => _name = value;
    }

    public string Group {
        get => _group;
        private set => _group = value;
    }

    public int Count {
        get => _count;
        private set => _count = value;
    }

    public bool IsSection {
        get => _isSection;
        private set => _isSection = value;
    }

    public bool IsSystem => !IsSection;

    /// <summary>
    /// Blank on a section: a folder holds no elements of its own to
    /// count.
    /// </summary>
    public string CountText => IsSection ? string.Empty : $"{Count} эл.";

    public bool IsChecked {
        get => _isChecked;
        set {
            if (_isChecked == value) {
                return;
            }

            _isChecked = value;
            OnPropertyChanged();
            // User toggles reach the owner, which may cascade through SetChecked.
            _changed?.Invoke(this);
        }
    }

    /// <summary>
    /// Sets the check without calling the owner, so a cascade from a folder to its systems does not
    /// loop back.
    /// </summary>
    internal void SetChecked(bool value) {
        if (_isChecked == value) {
            return;
        }

        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }
}
