/*
 * Keeps the lathe operations in execution order in an observable list with a bindable name, and
 * builds G-code from the enabled ones. MoveUp and MoveDown swap an operation with its neighbour,
 * and generation passes only enabled operations to LatheGCodeEmitter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CncController.ViewModels;

namespace CncController.Models.Cam;

/// <summary>
/// Esztergálási műveletek listája + nevük.
/// A listán van végrehajtási sorrendben minden.
/// </summary>
public sealed class LatheProject : BaseViewModel
{
    private string _name = "Projekt";

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public ObservableCollection<LatheOperation> Operations { get; } = new();

    public void Add(LatheOperation op) => Operations.Add(op);

    public void Remove(LatheOperation op) => Operations.Remove(op);

    public void MoveUp(LatheOperation op)
    {
        int i = Operations.IndexOf(op);
        // Index -1 (operation not in the list) and 0 (already first) both leave the list
        // unchanged.
        if (i > 0)
            Operations.Move(i, i - 1);
    }

    public void MoveDown(LatheOperation op)
    {
        int i = Operations.IndexOf(op);
        // Skips -1 and the last index; with 3 operations only indices 0 and 1 can move down.
        if (i >= 0 && i < Operations.Count - 1)
            Operations.Move(i, i + 1);
    }

    /// <summary>
    /// G-kód generálása csak azokból a műveletekből, amelyek engedélyezve vannak.
    /// </summary>
    public string GenerateGCode(bool diameterMode = true)
    {
        var enabled = Operations.Where(o => o.IsEnabled).ToArray();
        // With nothing enabled the emitter is not called and the result is empty.
        if (enabled.Length == 0) return string.Empty;
        return LatheGCodeEmitter.Generate(enabled, diameterMode);
    }

    public void Clear()
    {
        Operations.Clear();
    }
}
