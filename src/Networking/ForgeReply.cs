/*
 * Holds the server's answer to one request, matched by Sequence. It carries a decision and, for
 * approved upgrades, the rolled outcome and roll. The defaults give Failure and 0 when there is no
 * roll.
 */
namespace ForgeOfDestiny.Networking;

internal readonly struct ForgeReply
{
    internal ForgeReply(
        long sequence,
        ForgeDecision decision,
        Upgrades.UpgradeOutcome outcome = Upgrades.UpgradeOutcome.Failure,
        float roll = 0f)
    {
        Sequence = sequence;
        Decision = decision;
        Outcome = outcome;
        Roll = roll;
    }

    internal long Sequence { get; }
    internal ForgeDecision Decision { get; }
    internal Upgrades.UpgradeOutcome Outcome { get; }
    internal float Roll { get; }

    internal ZPackage Write()
    {
        var packet = new ZPackage();
        packet.Write(Sequence);
        // Both enums go as single bytes, so the client validates Outcome with Enum.IsDefined after
        // reading.
        packet.Write((byte)Decision);
        packet.Write((byte)Outcome);
        packet.Write(Roll);
        return packet;
    }

    internal static ForgeReply Read(ZPackage packet) => new(
        packet.ReadLong(),
        (ForgeDecision)packet.ReadByte(),
        (Upgrades.UpgradeOutcome)packet.ReadByte(),
        packet.ReadSingle());
}
