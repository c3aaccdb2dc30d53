namespace Bridge
{
    public interface IWebPanel
    {
    }
}
