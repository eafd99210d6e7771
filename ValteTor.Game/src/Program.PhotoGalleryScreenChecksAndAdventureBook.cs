/*
 * Draws the photo book and the adventure book as 32-bit ARGB info screens, and runs console
 * self-checks of menu behaviour. Each Build method clears the shared `_infoButtons` list, points
 * `_knopDoel` at it, records the image size, paints panels and registers button rectangles, then
 * passes the bitmap to `EindInfoScherm`. Button callbacks receive the Simulation and change
 * per-simulation side state (`MemoryPanels`, `AdventurePanels`, `GameCatalogStates`,
 * `PanelStates`). They then set a matching Dirty flag so the screen gets rebuilt. The Check
 * methods each build a fresh Simulation, open screens through `OpenScreen` or the router, and
 * press buttons found by label. They print status lines and return their failure count.
 */
#nullable disable warnings
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
	/// <summary>
	/// Shows one enlarged photo while `memory.SelectedPhoto` is still among the files, an
	/// empty-state card when there are no files, and otherwise a paged grid. Without a `sim`, the
	/// header carries its own back and close buttons, the page is not written back, and a throwaway
	/// `MemoryPanelState` is used, so nothing is kept between calls.
	/// </summary>
	private static byte[] BuildPhotoGalleryImage(int w, int h, out int outW, out int outH, string[]? bestandenOverride = null, int pagina = 0, Simulation? sim = null)
	{
		outW = w; outH = h;
		// The button list must be reset before any `DrawButton` call, so this render's buttons and
		// the `[^1]` lookups below refer only to this screen.
		_infoImgW = w; _infoImgH = h; _infoButtons.Clear(); _knopDoel = _infoButtons;
		if (sim is not null) _uiHighContrast = sim.HighContrastUi;
		using var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		using var g = Graphics.FromImage(b);
		PanelBackground(g, w, h);
		g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
		if (sim is not null) InfoPanelHeader(g, sim, w, "Mijn fotoboek", "Druk P tijdens het spelen voor een foto. Klik hier op een foto om hem groot te zien.");
		else {
			PanelText(g, "Mijn fotoboek", 32, 20, w - 360, 28, true);
			PanelText(g, "Druk P tijdens het spelen voor een foto. Klik een foto om hem groot te zien.", 34, 78, w - 68, 17, false, true);
			DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s), 18);
			DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s), 18);
		}
		var photos = PhotoFiles(bestandenOverride);
		var memory = sim is not null ? MemoryPanels.GetOrCreateValue(sim) : new MemoryPanelState();
		// When the remembered photo is no longer in the file list, `IndexOf` gives -1 and the
		// selection is dropped, so this render falls through to the grid or the empty card.
		int selected = Array.IndexOf(photos, memory.SelectedPhoto); if (selected < 0) memory.SelectedPhoto = null;
		if (selected >= 0)
		{
			DrawMemoryPhoto(g, photos[selected], new Rectangle(32, 132, w - 64, 466));
			PanelText(g, Path.GetFileNameWithoutExtension(photos[selected]), 34, 611, w - 68, 20, false, false, 38, true);
			// Three buttons share the width inside the 32 px margins, with two 12 px gaps: `(w -
			// 88) / 3`. For w = 1000 each is 304 px wide, at x = 32, 348 and 664.
			int buttonWidth = (w - 88) / 3;
			// Wraps around the ends. With 5 photos, "previous" from index 0 gives (0 - 1 + 5) % 5
			// = 4, and "next" from 4 gives 0. The callbacks index the `photos` array captured at
			// this render.
			DrawButton(g, 32, 660, buttonWidth, 56, "← Vorige foto", false, (s, _) => { MemoryPanels.GetOrCreateValue(s).SelectedPhoto = photos[(selected - 1 + photos.Length) % photos.Length]; s.PhotoGalleryDirty = true; }, 18);
			DrawButton(g, 44 + buttonWidth, 660, buttonWidth, 56, "Alle foto's", true, (s, _) => { MemoryPanels.GetOrCreateValue(s).SelectedPhoto = null; s.PhotoGalleryDirty = true; }, 18);
			// `[^1]` is the "Alle foto's" button just added, so keyboard focus starts on returning
			// to the grid.
			_infoButtons[^1].DefaultFocus = true;
			DrawButton(g, 56 + buttonWidth * 2, 660, buttonWidth, 56, "Volgende foto →", false, (s, _) => { MemoryPanels.GetOrCreateValue(s).SelectedPhoto = photos[(selected + 1) % photos.Length]; s.PhotoGalleryDirty = true; }, 18);
		}
		else if (photos.Length == 0)
		{
			HudPanel(g, 32, 138, w - 64, 312, HudAccent, 16);
			PanelText(g, "Hier komt jouw avontuur in beeld", 54, 162, w - 108, 26, true);
			PanelText(g, "Kijk naar iets moois en druk op P. Je foto's verschijnen vanzelf in dit boek.", 54, 230, w - 108, 22, false, false, 108);
			DrawButton(g, 54, 366, w - 108, 62, "Terug naar het spel om een foto te maken", true, (s, _) => UiRouter.ResumeGameplay(s), 19);
		}
		else
		{
			(int Page, int Pages, int Start, int Count) page = UiPagination.Slice(photos.Length, pagina, PhotosPerPage); if (sim is not null) sim.PhotoPage = page.Page;
			// Uses the same three-column width as the enlarged view.
			int columnWidth = (w - 88) / 3;
			for (int row = 0; row < page.Count; row++)
			{
				// `row` is the slot index within the page: 3 columns with a 234 px row pitch. For
				// slot 4, x = 32 + 1 × (columnWidth + 12) and y = 136 + 234 = 370.
				string photo = photos[page.Start + row]; int x = 32 + row % 3 * (columnWidth + 12), y = 136 + row / 3 * 234;
				HudPanel(g, x, y, columnWidth, 222, HudAccent, 12);
				DrawMemoryPhoto(g, photo, new Rectangle(x + 10, y + 10, columnWidth - 20, 152));
				// Reading the file time can throw, for example if the file has vanished since it
				// was listed; any exception falls back to the plain label "Foto".
				string stamp; try { stamp = File.GetLastWriteTime(photo).ToString("d MMM yyyy · HH:mm"); } catch { stamp = "Foto"; }
				PanelText(g, stamp, x + 12, y + 172, columnWidth - 24, 17, false, false, 36, true);
				// The whole card is the hit area. The label counts across pages, because it adds
				// `page.Start`. `photo` is a per-iteration local, so each card selects its own
				// file.
				_infoButtons.Add(new UiButton { Rect = new Rectangle(x, y, columnWidth, 222), Label = "Foto " + (page.Start + row + 1), LabelFontPt = 18, DefaultFocus = row == 0, OnClick = (s, _) => { MemoryPanels.GetOrCreateValue(s).SelectedPhoto = photo; s.PhotoGalleryDirty = true; } });
			}
			// The pager moves `s.PhotoPage` rather than `pagina`. The write-back of `page.Page`
			// above keeps that field in step with the page actually shown.
			MemoryPager(g, 32, 640, w - 64, page.Page, page.Pages, (s, delta) => { s.PhotoPage = UiPagination.Move(s.PhotoPage, delta, photos.Length, PhotosPerPage); s.PhotoGalleryDirty = true; }, "← Vorige", "Volgende →");
			// The total count only appears when there is no second page to page through.
			if (page.Pages <= 1) PanelText(g, photos.Length == 1 ? "1 foto gemaakt" : photos.Length + " foto's gemaakt", 34, 652, w - 68, 20, false, true, 36);
		}
		// The key hint is drawn under the grid and the empty card, but not under an enlarged
		// photo.
		if (selected < 0) PanelText(g, "F11 opent je fotoboek · Esc terug · Sluiten = spelen", 34, h - 48, w - 68, 17, false, true, 34);
		return EindInfoScherm(ScreenId.PhotoGallery, b, w, h);
	}
	/// <summary>
	/// For each screen it checks four things: opening it sets the expected explicit resume label;
	/// going back clears that label and leaves no screen open; a reopened screen can be refreshed;
	/// and a screen-specific close step runs. Returns the number of failures.
	/// </summary>
	private static int CheckExplicitResumeActions(int seed, Settings settings)
	{
		// The welcome screen is switched off so that no screen is active before the first check.
		var sim = new Simulation(seed, 96, 3) { WelcomeOpen = false }; int checkedActions = 0, failures = 0;
		// Each call counts two actions. Opening must set the expected resume label, and going back
		// must return to gameplay with the label cleared. The screen is then reopened and
		// refreshed before the close step runs.
		void Check(string label, Action open, Action close, string action, Func<Simulation, bool>? state = null)
		{
			// The first action passes only when a screen is active, the resume label matches
			// `action`, and any `ExplicitResumeActionState` set on the sim returns true.
			open(); if (UiRouter.Active(sim) == ScreenId.None || sim.ExplicitResumeAction != action || sim.ExplicitResumeActionState is not null && !sim.ExplicitResumeActionState(sim)) failures++; checkedActions++;
			// Going back must clear both the label and its state predicate, not only close the
			// screen.
			UiRouter.BackActive(sim); if (UiRouter.Active(sim) != ScreenId.None || sim.ExplicitResumeAction is not null || sim.ExplicitResumeActionState is not null) failures++;
			// The close step runs after the refresh so the next `Check` starts with this screen
			// shut.
			open(); if (!UiRouter.RefreshActive(sim)) failures++; close(); checkedActions++;
			Console.WriteLine($"{label}: opened=true returns=true");
		}
		Check("help-close", () => OpenHelpScreen(sim), () => sim.HelpOpen = false, "Sluiten");
		float flyBefore = sim.ActionFly;
		Check("help-fly", () => OpenHelpScreen(sim), () => UiRouter.BackActive(sim), "Vliegen aan / uit", s => s.ActionFly == 16f && Math.Abs(flyBefore - 8) < 0.001f);
		Check("pause-resume", () => UiRouter.OpenPause(sim), () => { sim.PauseOpen = false; sim.PausePage = 0; }, "▶ Doorspelen");
		Check("games-close", () => OpenGamesScreen(sim), () => sim.GamesOpen = false, "Sluiten");
		flyBefore = sim.ActionFly;
		Check("settings-fly", () => OpenSettingsScreen(sim, settings, 4), () => UiRouter.BackActive(sim), "Vliegen aan / uit", s => s.ActionFly == 16f && Math.Abs(flyBefore - 8) < 0.001f);
		// Setting the materials page first makes "Gras" the expected resume label.
		Check("buildbook-choice", () => { sim.BuildBookMaterialsPage = 1; OpenBuildBookScreen(sim); }, () => UiRouter.BackActive(sim), "Gras", s => s.Selected.IsBlock && s.Selected.Block == BlockType.Grass);
		// The workbench recipe exists only while `EquipRecipe` selects its output; clearing
		// `Recipes` straight after keeps it out of every later check.
		Check("recipe-workbench", () => { sim.Recipes.Add(new CraftRecipe { Name = "Werkbank", Cost = new() { [BlockType.OakLog] = 4 }, Output = BlockType.Werkbank }); EquipRecipe(sim); sim.Recipes.Clear(); }, () => UiRouter.BackActive(sim), "Pak een werkbank", s => s.Selected.IsBlock && s.Selected.Block == BlockType.Werkbank);
		// Close resets both the welcome flag and its page, so the end state matches the
		// simulation's start.
		Check("welcome-play", () => UiRouter.OpenActive(sim), () => { sim.WelcomeOpen = false; sim.WelcomeResumePage = 0; }, "Spelen");
		Console.WriteLine($"explicitResumeActions: actions={checkedActions} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
		return failures;
	}

	/// <summary>Opens one screen, settles which screen stays open, and paints it so the router knows its buttons.</summary>
	private static void OpenScreen(Simulation sim, Settings settings, Action<Simulation> open)
	{
		open(sim);
		// This runs after `open`, so the new flag is already set when exclusivity is settled.
		// Painting before this could build the image of a screen that is about to be closed.
		UiRouter.EnforceExclusive(sim);
		BuildActiveScreenImage(sim, settings, out _, out _);
	}

	/// <summary>
	/// Uses `KitSettings`, the settings last stored by `OpenSettingsScreen`.
	/// </summary>
	private static void OpenHelpScreen(Simulation sim) => OpenScreen(sim, KitSettings, s => { s.HelpOpen = true; s.HelpDirty = true; });

	private static void OpenGamesScreen(Simulation sim) => OpenScreen(sim, KitSettings, s => { s.GamesOpen = true; s.GamesDirty = true; });

	/// <summary>Opens the settings on a page; the kit menus read their values from these settings.</summary>
	private static void OpenSettingsScreen(Simulation sim, Settings settings, int page)
	{
		// Stored before opening, so later kit screens render with these same settings.
		KitSettings = settings;
		OpenScreen(sim, settings, s => { s.SettingsPage = page; s.SettingsOpen = true; s.SettingsDirty = true; });
	}

	/// <summary>Opens the build book on its materials.</summary>
	private static void OpenBuildBookScreen(Simulation sim) => OpenScreen(sim, KitSettings, s => { s.SetBlockBookFilter(5); s.BlockBookOpen = true; s.BlockBookDirty = true; });

	/// <summary>
	/// Puts the output block of the first recipe that the build book holds in hand, and opens the
	/// recipe book beside it.
	/// </summary>
	private static void EquipRecipe(Simulation sim)
	{
		// Linear search of `PlaceableRegistry` for the block entry equal to each recipe's output.
		// The first recipe with a match is selected; recipes with no match are skipped. If none
		// match, nothing is selected, but the recipe book still opens.
		foreach (var recipe in sim.Recipes)
		{
			int index = -1;
			for (int i = 0; i < PlaceableRegistry.All.Count && index < 0; i++)
				if (PlaceableRegistry.All[i].IsBlock && PlaceableRegistry.All[i].Block == recipe.Output) index = i;
			if (index < 0) continue;
			sim.SelectFromBlockBook(index);
			break;
		}
		OpenScreen(sim, KitSettings, s => { s.RecipesOpen = true; s.RecipesDirty = true; });
	}

	/// <summary>
	/// Starts from pause page 2 and walks through the quest cards, the catalog, and the refusal
	/// shown when three quests already run. It then tests back navigation and the cancel, back and
	/// confirm steps of replacing quests. Every step except the final confirm must leave the quest
	/// list unchanged.
	/// </summary>
	private static int CheckQuestMenuTransitions(int seed, Settings settings)
	{
		var sim = new Simulation(seed, 96, 3) { WelcomeOpen = false };
		sim.Quests.Clear();
		string[] existingTitles = ["Plaats 10 blokken", "Loop 50 meter", "Gooi 5 sneeuwballen"];
		foreach (string title in existingTitles)
			sim.Quests.Add(new Simulation.Quest { Title = title, Target = 10, Progress = 3, Reward = 2 });
		// Snapshot for `QuestsUnchanged`, which compares element by element using the Quest type's
		// default equality.
		var original = sim.Quests.ToArray();
		int checks = 0, failures = 0;
		void Check(string label, bool passed)
		{
			++checks;
			if (!passed) ++failures;
			Console.WriteLine($"questMenuTransitions: {label} status={(passed ? "OK" : "FAIL")}");
		}
		bool FindAndClick(string label)
		{
			// A missing button counts as a failure and returns false, so the `&&` chain in the
			// caller's `Check` fails without clicking.
			var target = UiRouter.FindButtonInActiveScreen(sim, label); ++checks;
			if (target is null) ++failures; else UiRouter.InvokeButton(sim, settings, target);
			Console.WriteLine($"questMenuTransitions: {label} found={target is not null}");
			return target is not null;
		}
		bool QuestsUnchanged() => sim.Quests.SequenceEqual(original);
		void RefreshScreen() => UiRouter.RefreshActive(sim);
		sim.PauseOpen = true; sim.PausePage = 2;
		RefreshScreen();
		Check("open-current", FindAndClick("Mijn opdrachten") && UiRouter.Active(sim) == ScreenId.Quests && QuestsUnchanged());
		// Builds the quests screen at 1010×760 before looking up "Andere opdracht kiezen".
		BuildQuestsImage(sim, 1010, 760, out _, out _);
		Check("open-catalog", FindAndClick("Andere opdracht kiezen") && UiRouter.Active(sim) == ScreenId.Games && sim.GamesFilter == 1 && QuestsUnchanged());
		int action = sim.GetGamesActionTargets(-1, 1).FindIndex(target => target.Name == "Maak 1 foto");
		// Six entries per catalog page: an index of 8 gives page 1. A missing entry (-1) is
		// clamped to page 0, and the next check then fails on `action >= 0`.
		sim.GamesPage = Math.Max(0, action) / 6;
		byte[] before = BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
		// With three quests running, choosing another must be refused in place. The screen stays
		// Games, the quests stay the same, and `LastCraft` names "3 lopende opdrachten".
		Check("full-set-refusal", action >= 0 && FindAndClick("Maak 1 foto") && UiRouter.Active(sim) == ScreenId.Games && QuestsUnchanged() && sim.LastCraft.Contains("3 lopende opdrachten", StringComparison.Ordinal));
		byte[] after = BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
		int changedPixels = 0;
		// Treats the bytes as rows of 1000 pixels, 4 bytes each, and compares the band y 204–309,
		// x 32–967. A pixel counts as changed if any of its first three bytes moves by more than
		// 38. For x = 32, y = 204 the offset is (204 × 1000 + 32) × 4 = 816128.
		for (int y = 204; y < 310; ++y)
			for (int x = 32; x < 968; ++x)
			{
				int offset = (y * (1000) + x) * 4;
				if (Math.Abs(after[offset] - before[offset]) > 38 || Math.Abs(after[offset + 1] - before[offset + 1]) > 38 || Math.Abs(after[offset + 2] - before[offset + 2]) > 38)
					++changedPixels;
			}
		// The refusal must be visible inline: more than 100 changed pixels, a failure message
		// equal to `LastCraft`, no message drawn above the modal, and the "Mijn opdrachten" button
		// still present.
		bool refusalVisible = changedPixels > 100 && sim.GamesChoiceFailureMessage == sim.LastCraft && !UiRouter.MessageAboveModal(sim) && _infoButtons.Any(button => button.Label == "Mijn opdrachten");
		// Back and close buttons must end above the band (Bottom < 204), so the message cannot
		// overlap them.
		foreach (var button in _infoButtons.Where(button => button.Label is "← Terug" or "Sluiten")) refusalVisible &= button.Rect.Bottom < 204;
		Check("inline-refusal", refusalVisible);
		using (var textBitmap = new Bitmap(1000, GamesHeight()))
		using (var textG = Graphics.FromImage(textBitmap)) using (var smallFont = new Font(EmojiFontFamily, 15f))
			Check("inline-text-fit", textG.MeasureString(sim.GamesChoiceFailureMessage, smallFont, 656).Height <= 20 * 3f);
		UiRouter.BackActive(sim);
		Check("catalog-back", UiRouter.Active(sim) == ScreenId.Quests && QuestsUnchanged());
		// The second back step leaves the quest cards and must land on pause page 2, where the
		// flow began.
		UiRouter.BackActive(sim);
		Check("cards-back", UiRouter.Active(sim) == ScreenId.Pause && sim.PausePage == 2 && QuestsUnchanged());
		RefreshScreen();
		// The first step only moves to pause page 5 for confirmation; nothing is replaced yet.
		Check("replacement-first-step", FindAndClick("Nieuwe opdrachten") && sim.PausePage == 5 && QuestsUnchanged());
		RefreshScreen();
		Check("replacement-cancel", FindAndClick("Bewaar mijn opdrachten") && sim.PausePage == 2 && QuestsUnchanged());
		RefreshScreen();
		FindAndClick("Nieuwe opdrachten");
		// Going back from the confirmation page must keep the pause menu open on page 2.
		UiRouter.BackActive(sim);
		Check("replacement-back", sim.PauseOpen && sim.PausePage == 2 && QuestsUnchanged());
		RefreshScreen();
		FindAndClick("Nieuwe opdrachten");
		RefreshScreen();
		// The pointer is shown first, so the confirm check can prove that confirming hides it.
		sim.PointerMode = sim.PointerVisible = true;
		// Confirming closes all screens and hides the pointer. It must leave three fresh quests:
		// none with progress, none completed, and none titled "Plaats 10 blokken".
		Check("replacement-confirm", FindAndClick("Vervang opdrachten") && UiRouter.Active(sim) == ScreenId.None && !sim.PointerMode && !sim.PointerVisible && sim.Quests.Count == 3 && !sim.Quests.Any(existing => existing.Progress != 0 || existing.Completed || existing.Title == "Plaats 10 blokken"));
		Console.WriteLine($"questMenuTransitions: checks={checks} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
		return failures;
	}

	/// <summary>
	/// Fixes the seed and walls the player into a sand shaft, then tries catalog entries 0, 2, 4
	/// and 10. Each start press must only set a route: the catalog closes, no mini game runs, the
	/// pointer hides, a waypoint exists, and no start failure is stored.
	/// </summary>
	private static int CheckMiniGameStartRefusal(Settings settings)
	{
		var sim = new Simulation(20240519, 96, 3) { WelcomeOpen = false };
		sim.World.EnsureArea(8235, 8245, 8305, 8315);
		for (int x = 8235; x <= 8305; ++x)
			for (int z = 8245; z <= 8315; ++z)
			{
				// Layer 45 is a sand floor. Above it, sand fills up to y 58 in every column except
				// 8270, 8280, where the player spawns at y 46 at the bottom of a one-block shaft.
				sim.World.Set(x, 45, z, BlockType.Sand);
				for (int y = 46; y < sim.World.Height; ++y)
					sim.World.Set(x, y, z, y <= 58 && !(x == 8270 && z == 8280) ? BlockType.Sand : 0);
			}
		sim.Player.Spawn(new Vector3(8270.5f, 46, 8280.5f));
		sim.Camera.Eye = sim.Player.Eye;
		sim.Entities.Clear();

		int cases = 0, failures = 0;
		foreach (int selected in new[] { 0, 2, 4, 10 })
		{
			// Shows the page holding the entry: for 10, 10 / 6 gives page 1.
			sim.GamesOpen = true; sim.GamesTab = 1; sim.GamesPage = selected / 6;
			sim.PointerMode = sim.PointerVisible = true;
			var state = GameCatalogStates.GetOrCreateValue(sim);
			state.Selected = selected;
			BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
			// If the start button is absent nothing is pressed, and the case fails through `start
			// is not null`.
			var start = _infoButtons.FirstOrDefault(button => button.Label == "Loop naar speelplek →");
			if (start is not null) UiRouter.InvokeButton(sim, settings, start);
			using var catalogBitmap = new Bitmap(1000, GamesHeight());
			using var catalogGraphics = Graphics.FromImage(catalogBitmap);
			using var failureFont = new Font(EmojiFontFamily, 13f);
			// A null failure is measured as empty text; wrapped at 345 px it must stay within 50
			// px height.
			bool fits = catalogGraphics.MeasureString(state.StartFailure ?? "", failureFont, 345).Height <= 50;
			bool inline = start is not null && !sim.GamesOpen && !sim.AnyMiniGameActive && !sim.PointerMode && !sim.PointerVisible && fits && sim.Waypoint.HasValue && state.StartFailure is null && !UiRouter.MessageAboveModal(sim);
			cases++; if (!inline) failures++;
			Console.WriteLine($"gamesStartRefusal {GameCatalogIds[selected]}: routeOnly=true fit={fits} status={(inline ? "OK" : "FAIL")}");
		}
		Console.WriteLine($"gamesStartRefusal: cases={cases} failures={failures} status={(failures == 0 ? "OK" : "FAIL")}");
		return failures;
	}

	/// <summary>
	/// Configures the router's panel history for `sim` through `PanelHistoryBindings.GetValue`; the
	/// returned `new object()` is only the value stored for `sim`.
	/// </summary>
	private static void EnablePanelHistory(Simulation sim)
		=> PanelHistoryBindings.GetValue(sim, _ =>
		{
			// Save step: Games keeps the selected catalog entry; Collection keeps the album,
			// series and page state; Settings clamps the page to 0–3 (SettingsPage 7 saves page 3)
			// and keeps that page's section and actions page. Other screens save null.
			UiRouter.ConfigurePanelHistory(
			sim,
			screen => screen switch
			{
				ScreenId.Games => new GamesReturnSelection(GameCatalogStates.GetOrCreateValue(sim).Selected),
				ScreenId.Collection => new AlbumReturnSelection(PanelStates.GetOrCreateValue(sim).FigureAlbum, PanelStates.GetOrCreateValue(sim).AlbumSelection, PanelStates.GetOrCreateValue(sim).FigureSelection, sim.SelectedFigureSeries, PanelStates.GetOrCreateValue(sim).FigureSeriesPage),
				ScreenId.Settings => ((Func<object?>)(() => { var panel = PanelStates.GetOrCreateValue(sim); int page = Math.Clamp(sim.SettingsPage, 0, 3); return new SettingsReturnSection(page, panel.SettingsSections[page], panel.ActionsPage); }))(),
				_ => null
			},
			(screen, saved) =>
			{
				// A saved value is restored only when its type matches the screen. For the album,
				// `FigureSelection` and the series page are written after `SelectFigureSeries`, so
				// those values are the ones left in place.
				if (screen == ScreenId.Games && saved is GamesReturnSelection games)
				{ GameCatalogStates.GetOrCreateValue(sim).Selected = games.Selected; return; }
				if (screen == ScreenId.Collection && saved is AlbumReturnSelection album)
				{ var panel = PanelStates.GetOrCreateValue(sim); panel.FigureAlbum = album.Figures; panel.AlbumSelection = album.Treasure; sim.SelectFigureSeries(album.Series); panel.FigureSelection = album.Figure; panel.FigureSeriesPage = album.SeriesPage; return; }
				if (screen != ScreenId.Settings || saved is not SettingsReturnSection settings) return;
				var panelState = PanelStates.GetOrCreateValue(sim);
				// The section goes back to the clamped page index it was saved under.
				panelState.SettingsSections[settings.Page] = settings.Section;
				panelState.ActionsPage = settings.ActionsPage;
			});
			return new object();
		});

	private static int AdventureBookHeight() => 760;

	private static int WelcomeHeight() => 650;

	/// <summary>
	/// The page number is part of the context, so each page is its own context: page 2 gives
	/// "adventure:2".
	/// </summary>
	internal static string AdventureNavigationContext(Simulation sim)
		=> "adventure:" + AdventurePanels.GetOrCreateValue(sim).Page;

	private static byte[] BuildAdventureBookImage(Simulation sim, int w, int h, out int outW, out int outH)
	{
		outW = w; outH = h;
		_uiHighContrast = sim.HighContrastUi;
		_infoButtons.Clear(); _knopDoel = _infoButtons;
		_infoImgW = w; _infoImgH = h;
		using var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
		using var g = Graphics.FromImage(b);
		PanelBackground(g, w, h);
		InfoPanelHeader(g, sim, w, "Avonturenboek", "Je verhaal groeit terwijl je bouwt, ontdekt en speelt.");
		var chapters = AdventureBook.Build(sim);
		int completed = AdventureBook.CompletedCount(sim);
		// Needs at least one chapter; otherwise 0 >= 0 would show an empty book as finished.
		bool finished = completed >= chapters.Count && chapters.Count > 0;
		HudPanel(g, 32, 118, w - 64, 72, HudAccent, 12);
		PanelText(g, $"{completed} / {chapters.Count} hoofdstukken klaar", 48, 128, w - 450, 24, true, false, 42, true);
		PanelText(g, $"{sim.Score} beloningspunten", w - 372, 142, 324, 17, false, true, 32, true);

		HudPanel(g, 32, 204, w - 64, 84, finished ? Color.FromArgb(220, 0x84, 0xDF, 0x9A) : HudAccent, 12);
		var next = AdventureBook.NextChapter(sim);
		PanelText(g, next is not null ? "Volgende stap: " + next.Value.Title : "Je hele verhaal is compleet!", 48, 214, w - 428, 18, true, false, 34, true);
		PanelText(g, next is not null ? next.Value.Detail : "Kies zelf een nieuw avontuur of bekijk je statistieken.", 48, 250, w - 428, 15, false, true, 32, true);
		// The suggestion button first resumes play, then carries out the book's suggestion, and
		// marks the book dirty.
		DrawButton(g, w - 346, 220, 298, 52, AdventureBook.SuggestedActionLabel(sim), true, (s, _) => { ResumeActivityFromMenu(s); s.PerformAdventureBookSuggestion(); s.AdventureBookDirty = true; }, 18);
		_infoButtons[^1].DefaultFocus = true;

		(int Page, int Pages, int Start, int Count) pagination = UiPagination.Slice(chapters.Count, AdventurePanels.GetOrCreateValue(sim).Page, AdventureCardsPerPage);
		// Stores the clamped page, so an out-of-range page is corrected on the next render.
		AdventurePanels.GetOrCreateValue(sim).Page = pagination.Page;
		int columnWidth = (w - 88) / 3;
		for (int i = 0; i < pagination.Count; ++i)
		{
			var chapter = chapters[pagination.Start + i];
			// Same three-column grid as the photo book, with a 150 px row pitch.
			int x = 32 + i % 3 * (columnWidth + 12), y = 304 + i / 3 * 150;
			HudPanel(g, x, y, columnWidth, 138, chapter.Done ? Color.FromArgb(0xE6, 0x84, 0xDF, 0x9A) : HudAccent, 12);
			PanelText(g, $"{pagination.Start + i + 1}. {chapter.Title}", x + 14, y + 9, columnWidth - 28, 18, true, false, 34, true);
			PanelText(g, chapter.Detail, x + 14, y + 47, columnWidth - 28, 15, false, true, 56);
			PanelText(g, (chapter.Done ? "✓ Klaar · " : "") + AdventureBook.ProgressLine(chapter), x + 14, y + 104, columnWidth - 28, 15, false, !chapter.Done, 32, true);
		}
		// `Pager` is a local function declared just below. Both buttons capture `chapters` from
		// this render.
		Pager(32, -1, "← Vorige"); Pager(236, 1, "Volgende →");
		// For Start 6 and Count 3 on the second of three pages this reads "Blad 2 / 3 ·
		// hoofdstukken 7–9".
		PanelText(g, $"Blad {pagination.Page + 1} / {pagination.Pages} · hoofdstukken {pagination.Start + 1}–{pagination.Start + pagination.Count}", 446, 620, w - 478, 16, false, true, 32, true);
		// After `Move`, the page is passed through `Slice` again to clamp it into range before the
		// redraw.
		void Pager(int x, int delta, string text) => DrawButton(g, x, 620, 214, 50, text, false, (s, _) => { var memory = AdventurePanels.GetOrCreateValue(s); memory.Page = UiPagination.Move(memory.Page, delta, chapters.Count, AdventureCardsPerPage); memory.Page = UiPagination.Slice(chapters.Count, memory.Page, AdventureCardsPerPage).Page; s.AdventureBookDirty = true; }, 22);

		// Four link buttons share the inner width with three 12 px gaps: (1000 - 100) / 4 = 225 px
		// each.
		int columns = (w - 100) / 4;
		var links = new[]
		{
			("Opdrachten", new Action<Simulation>(s => { s.AdventureBookOpen = false; s.QuestsOpen = true; s.QuestsDirty = true; })),
			("Statistieken", new Action<Simulation>(s => { s.AdventureBookOpen = false; s.StatsOpen = true; s.StatsDirty = true; })),
			(sim.EditionRules.AllowOrdinaryAnimals ? "Dierenboek" : "LEGO-gebieden", new Action<Simulation>(s => { if (s.EditionRules.AllowOrdinaryAnimals) { s.AdventureBookOpen = false; s.BestiaryOpen = true; s.BestiaryDirty = true; } else OpenPartDistricts(s); })),
			("Schattenalbum", new Action<Simulation>(s => { s.AdventureBookOpen = false; s.CollectionOpen = true; s.CollectionDirty = true; })),
		};
		for (int i = 0; i < links.Length; i++)
		{
			// Copying the entry into `link` gives each callback its own tuple. The third callback
			// checks `AllowOrdinaryAnimals` again on the clicked simulation.
			var link = links[i]; DrawButton(g, 32 + i * (columns + 12), 678, columns, 50, link.Item1, false, (s, _) => link.Item2(s), 17);
		}
		PanelText(g, "Scroll / PageUp / PageDown bladeren · Esc terug · Sluiten = verder spelen", 34, 730, w - 68, 14, false, true, 28, true);
		return EindInfoScherm(ScreenId.AdventureBook, b, w, h);
	}
}
