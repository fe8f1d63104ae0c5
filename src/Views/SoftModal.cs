using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace CncController.Views;

/// <summary>
/// Soft-modal dialógus: ShowDialog() helyett Show() + saját DispatcherFrame, így a hívó
/// message loopja nem blokkolódik. A dialógus gombjai CloseWithResult(true/false)-t hívnak.
/// </summary>
public static class SoftModal
{
    // Ablakonként a CloseWithResult-tal beállított eredmény; ha a felhasználó X-szel/Esc-vel zárta,
    // az érték null marad.
    private static readonly ConditionalWeakTable<Window, StrongBox<bool?>> Results = new();

    /// <summary>Show() + saját DispatcherFrame - az ablak bezárásáig nem tér vissza.
    /// Az eredmény a CloseWithResult-tal beállított érték, egyébként null.</summary>
    public static bool? ShowSoftModal(this Window dlg)
    {
        // GetOrCreateValue hands back the same box that CloseWithResult fills in, keyed to this
        // window.
        var resultBox = Results.GetOrCreateValue(dlg);
        var frame = new DispatcherFrame();
        // The handler is attached before Show so that a close of any kind ends the nested frame.
        dlg.Closed += (_, _) => frame.Continue = false;
        dlg.Show();
        // This blocks here while still running messages, until Closed sets Continue to false.
        Dispatcher.PushFrame(frame);
        return resultBox.Value;
    }

    /// <summary>Dialógus bezárása a megadott eredménnyel, amelyet a ShowSoftModal() visszaad.</summary>
    public static void CloseWithResult(this Window dlg, bool result)
    {
        Results.GetOrCreateValue(dlg).Value = result;
        try
        {
            dlg.DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            // Nem ShowDialog()-gal nyitott ablaknál a DialogResult nem állítható.
        }
        // The check avoids calling Close on a window that is no longer visible.
        if (dlg.IsVisible)
        {
            dlg.Close();
        }
    }
}
