/*
 * The outcome of one reachability test of a network share: whether the folder could be listed,
 * a message for the status line and how long the test took.
 */
namespace ValsaNex.Models;

public class NetworkConnectionResult
{
    public bool Available { get; set; }
    public string Message { get; set; } = "";
    public long ResponseMilliseconds { get; set; }
}
