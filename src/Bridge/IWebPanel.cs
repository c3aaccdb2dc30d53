/*
 * The common type of the web-view panels; BridgeControl implements it.
 */
namespace Bridge
{
    public interface IWebPanel
    {
    }
}
