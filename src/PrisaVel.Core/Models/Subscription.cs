/*
 * A named subscription URL with the server count from its last refresh.
 */
namespace PrisaVel.Core.Models;

public sealed class Subscription
{
    public string Id          { get; set; } = Guid.NewGuid().ToString();
    public string Name        { get; set; } = "";
    public string Url         { get; set; } = "";
    public int    ServerCount { get; set; }
}
