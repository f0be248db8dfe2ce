/*
 * Keeps the highest sequence accepted on one connection, starting at 0, and rejects any number not
 * above it.
 */
namespace ForgeOfDestiny.Networking;

internal sealed class ForgeRequestSequence
{
    private long _last;

    internal bool Claim(long request)
    {
        if (request <= _last)
        {
            return false;
        }

        _last = request;
        return true;
    }
}
