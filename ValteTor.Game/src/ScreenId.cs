/*
 * Identifies each screen or menu the game can show, with None meaning no screen.
 */
namespace ValteTor.Game;

public enum ScreenId
{
    None, Welcome, Pause, PhotoGallery, BlockBook, AdventureBook, LanLobby, Games,
    Achievements, Stats, Quests, Bestiary, Collection, Recipes, Settings,
    CircuitSettings, Help, CraftPicker, Chest, CharacterEditor, Diary, Chat
}
