/*
 * Carries one client forge request and converts it to and from a ZPackage. Read must take the
 * fields in exactly the order Write puts them, because the server rejects any bytes left after
 * Read.
 */
namespace ForgeOfDestiny.Networking;

internal readonly struct ForgeRequest
{
    internal ForgeRequest(
        long sequence,
        ForgeOperation operation,
        ZDOID station,
        string prefab,
        string recipe,
        int quality,
        bool ward,
        bool free,
        string settings)
    {
        Sequence = sequence;
        Operation = operation;
        Station = station;
        Prefab = prefab;
        Recipe = recipe;
        Quality = quality;
        Ward = ward;
        Free = free;
        Settings = settings;
    }

    internal long Sequence { get; }
    internal ForgeOperation Operation { get; }
    internal ZDOID Station { get; }
    internal string Prefab { get; }
    internal string Recipe { get; }
    internal int Quality { get; }
    internal bool Ward { get; }
    internal bool Free { get; }
    internal string Settings { get; }

    internal ZPackage Write()
    {
        var packet = new ZPackage();
        packet.Write(Sequence);
        // Sent as one byte. Read casts any byte back, so unknown values reach Authorize, which
        // denies anything other than Restore or Upgrade.
        packet.Write((byte)Operation);
        packet.Write(Station);
        packet.Write(Prefab);
        packet.Write(Recipe);
        packet.Write(Quality);
        packet.Write(Ward);
        // The client's view of whether costs are waived. The server compares it with its own
        // no-workbench key.
        packet.Write(Free);
        packet.Write(Settings);
        return packet;
    }

    internal static ForgeRequest Read(ZPackage packet) => new(
        packet.ReadLong(),
        (ForgeOperation)packet.ReadByte(),
        packet.ReadZDOID(),
        packet.ReadString(),
        packet.ReadString(),
        packet.ReadInt(),
        packet.ReadBool(),
        packet.ReadBool(),
        packet.ReadString());
}
