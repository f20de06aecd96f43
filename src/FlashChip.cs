/// <summary>
/// The type of eRICmodule's flasher field. Nothing calls a member of it, so it has none.
/// </summary>
internal class FlashChip
{
}
