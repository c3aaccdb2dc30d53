/*
 * One company the accounting package lists.
 */
namespace WebHost
{
    public sealed class ProfileInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
