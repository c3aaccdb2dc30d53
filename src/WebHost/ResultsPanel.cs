/*
 * The view that MainForm.CreateView builds for the header's aa entry. No file of the program
 * gives it content, so it shows empty, as CreateView's fallback panel does.
 */
namespace WebHost;

public sealed class ResultsPanel : Panel
{
}
