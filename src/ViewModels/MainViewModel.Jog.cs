namespace CncController.ViewModels
{
    public sealed partial class MainViewModel
    {
    }
}
