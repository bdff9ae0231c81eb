/*
 * A tab that can be marked active and carries a name.
 */
namespace SolraVio.Downloader.UI.ViewModels.Abstract
{
    public interface ITabViewModel
    {
        #region Properties
        bool IsActive { get; set; }
        string Name { get; set; }
        #endregion
    }
}
