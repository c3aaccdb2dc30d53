/*
 * The product label that the announcement and usage posts send beside the machine fingerprint,
 * the licence key and the version: the running program's product name.
 */
namespace WebHost
{
    public static class ServerResponseParser
    {
        public static string GetProductName() => System.Windows.Forms.Application.ProductName ?? string.Empty;
    }
}
