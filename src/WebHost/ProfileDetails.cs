namespace WebHost
{
    public sealed class ProfileDetails
    {
    }
}
