/*
 * A view that the main window refreshes when the company changes or work elsewhere has changed
 * its data (MainForm.RefreshAllViews and RefreshOpenViews).
 */
namespace WebHost;

public interface IRefreshableView
{
    void RefreshView();
}
