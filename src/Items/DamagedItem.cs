/*
 * Marks failed-upgrade damage with a key in the item's custom data. Picks Polish or English
 * message text from the selected language.
 */
namespace ForgeOfDestiny.Items;

internal static class DamagedItem
{
    internal const string MarkerKey = "ForgeOfDestiny.Damaged";

    /// <summary>
    /// Only the key's presence counts; its value is ignored.
    /// </summary>
    internal static bool IsMarked(this ItemDrop.ItemData? item) =>
        item?.m_customData?.ContainsKey(MarkerKey) == true;

    internal static string Localize(string english, string polish) =>
        Localization.instance.GetSelectedLanguage() == "Polish" ? polish : english;

    internal static void Notify(Player player, ItemDrop.ItemData item, string english, string polish)
    {
        string name = Localization.instance.Localize(item.m_shared.m_name);
        player.Message(MessageHud.MessageType.Center, $"{Localize(english, polish)} ({name}).");
    }
}
