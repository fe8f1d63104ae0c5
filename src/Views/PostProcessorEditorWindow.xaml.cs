using System.Text.Json;
using System.Windows;
using CncController.Localization;
using CncController.Models;

namespace CncController.Views;

/// <summary>
/// Editor of the post-processor profiles (<see cref="PostProcessorManager"/>): new, clone,
/// delete, edit the fields of the chosen profile, make it active, preview it, save. The active
/// profile stays active when renamed.
/// </summary>
public partial class PostProcessorEditorWindow : Window
{
    private readonly PostProcessorManager _manager;
    /// <summary>The active profile; its name may be edited here, so it is followed by reference.</summary>
    private PostProcessor _active;

    public PostProcessorEditorWindow(PostProcessorManager manager)
    {
        InitializeComponent();
        _manager = manager;
        Title = Loc.Get("Ui_PostProcessorSzerkeszto");
        ProfileCombo.ItemsSource = _manager.Profiles;
        ProfileCombo.SelectedItem = _active = _manager.Active;
    }

    /// <summary>Points ActiveName at the active profile again after a rename.</summary>
    private void SyncActive()
    {
        if (_manager.Profiles.Contains(_active)) _manager.ActiveName = _active.Name;
        _active = _manager.Active;
    }

    private void Show(PostProcessor p)
    {
        ProfileCombo.Items.Refresh();
        ProfileCombo.SelectedItem = p;
    }

    private void New_Click(object sender, RoutedEventArgs e) => Show(_manager.AddProfile(new PostProcessor { Name = "Uj profil" }));

    private void Clone_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not PostProcessor p) return;
        var copy = JsonSerializer.Deserialize<PostProcessor>(JsonSerializer.Serialize(p))!;
        Show(_manager.AddProfile(copy));
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not PostProcessor p) return;
        SyncActive();
        if (_manager.RemoveProfile(p.Name)) Show(_manager.Active);
    }

    /// <summary>Makes the chosen profile the active one (saved and announced by SetActive).</summary>
    private void SetActive_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not PostProcessor p) return;
        SyncActive();
        if (_manager.SetActive(p.Name)) _active = p;
    }

    /// <summary>Sample program of the chosen profile, in its own mode (mill or lathe).</summary>
    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is PostProcessor p)
            PreviewBox.Text = PostProcessorManager.BuildPreview(p, p.IsLatheProfile);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SyncActive();
            _manager.Save();
            PostProcessorManager.RaiseActiveProfileChanged();
            ProfileCombo.Items.Refresh();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
