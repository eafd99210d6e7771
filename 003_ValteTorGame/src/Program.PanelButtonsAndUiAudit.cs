using ValteTor.Core;
using ValteTor.Ui;
using ValteTor.Render;
using System.Numerics;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Models = ValteTor.Core.Models;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class we
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public int width;
        public int height;
        public string directory;
        public string only;

        internal bool fxh(string area)
        {
            // An empty filter lets every area through; otherwise a match in either direction
            // counts, so "town" matches "towncenter" and the other way round.
            return only.Length == 0 ||
                area.Contains(only, StringComparison.OrdinalIgnoreCase) ||
                only.Contains(area, StringComparison.OrdinalIgnoreCase);
        }

        internal void fxi(string name)
        {
            // Here the filter is a list of names split on '|', and the capture runs if any of them
            // appears in the name.
            if (only.Length > 0 && !only.Split('|').Any(o =>
                name.Contains(o, StringComparison.OrdinalIgnoreCase))) return;
            Vector3 eye = sim.Camera.Eye;
            int radius = 128;
            // The 128-block square around the camera is loaded first, so the capture never shows
            // terrain that is still missing.
            sim.World.EnsureArea((int)eye.X - radius, (int)eye.Z - radius,
                                 (int)eye.X + radius, (int)eye.Z + radius);
            renderer.PrepareWorldEdition(sim);
            // Clouds drift with the render clock, so a fixed cloud time makes
            // each capture come out the same way.
            renderer.SetCloudTimeForHarness(40f);
            renderer.PrewarmPlanetary(sim, null, true);
            // Three passes are rendered before the capture so the frame can settle before it is
            // saved.
            for (int i = 0; i < 3; i++)
            {
                renderer.RenderPass(surface, sim, false, 0, 0, width, height,
                                    true, true, 0);
            }
            SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(directory, name + ".png"));
            Console.WriteLine($"{name}: eye {eye.X - BrickRealTownPlan.OriginX:0.0},{eye.Y:0.0}," +
                              $"{eye.Z - BrickRealTownPlan.OriginZ:0.0} yaw {sim.Camera.Yaw:0.00}" +
                              $" pitch {sim.Camera.Pitch:0.00}");
        }
    }

    private sealed class wv
    {
        public Simulation sim;
        public PanelState state;
        public int pages;

        internal bool fyb(BrickWorldSet set)
        {
            // Each newer plan counts only when PartsLayoutVersion has reached it: recent sets from
            // 6, city and destination sets from 7, compact sets from 8.
            return BrickIconicSetPlan.TryFind(set.Id, out _) ||
                (sim.PartsLayoutVersion >= 6 && BrickRecentSetPlan.TryFind(set.Id, out _)) ||
                (sim.PartsLayoutVersion >= 7 &&
                 BrickQualityCityPlan.TryFind(set.Id, out _));
        }

        internal bool fyc(BrickWorldSet set)
        {
            return sim.PartsLayoutVersion >= 6 && BrickRecentSetPlan.TryFind(set.Id, out _);
        }

        internal bool fyd(BrickWorldSet set)
        {
            return fyc(set) || fyb(set) ||
                BrickSpectacleBuildingPlan.TryFind(set.Id, out _) ||
                (sim.PartsLayoutVersion >= 7 &&
                 BrickSetDestinationPlan.TryFind(set.Id, out BrickSetDestination destination) &&
                 destination.WalkIn) ||
                (sim.PartsLayoutVersion >= 8 &&
                 (BrickCompactCityPlan.TryFindTower(set.Id, out _) ||
                  set.Id == "compact-canyon"));
        }

        internal bool fye(BrickWorldSet set)
        {
            // Groups 2 and 4 are what is left over: 2 is the wider set minus the two featured
            // groups, and 4 is everything in neither that set nor bin; 0 and any unknown group
            // show all sets.
            return state.PartBookPlaceGroup switch
            {
                1 => fyb(set),
                2 => fyd(set) && !fyb(set) && !fyc(set),
                3 => Program.IsFriendsSet(set),
                4 => !fyd(set) && !Program.IsFriendsSet(set),
                5 => fyc(set),
                6 => set.Id.StartsWith("quality", StringComparison.Ordinal),
                _ => true,
            };
        }

        internal bool fyf(BrickWorldSet set)
        {
            return fyd(set) && !fyb(set) && !fyc(set);
        }

        internal void fyg(Simulation s, Settings a)
        {
            PanelState p = PanelStates.GetOrCreateValue(s);
            // The page stops at the last page instead of wrapping; this assumes pages is at least
            // 1, since with 0 it would become -1.
            p.PartBookPlacePage = Math.Min(pages - 1, p.PartBookPlacePage + 1);
            s.BlockBookDirty = true;
        }

    }

    private sealed class ww
    {
        public int id;
        internal void fyh(Simulation s, Settings a)
        {
            PanelState p = PanelStates.GetOrCreateValue(s);
            p.PartBookPlaceGroup = id;
            // Switching group sends the page back to 0, because the old page number may be past
            // the end of the new group's list.
            p.PartBookPlacePage = 0;
            s.BlockBookDirty = true;
        }

    }

    private sealed class wx
    {
        public BrickWorldSet set;
        public string id;

        internal bool fyi(Simulation.PointOfInterest p)
        {
            return p.Name == set.Name;
        }

        internal void fyj(Simulation s, Settings a)
        {
            BrickWorldSet set = BrickWorldSets.Find(id);
            if (set == null) return;
            foreach (Simulation.PointOfInterest point in s.GetActionTargets(-1))
            {
                if (point.Name == set.Name)
                {
                    // The loop stops at the first matching point; if choosing it fails it gives up
                    // without trying other points of the same name, and gameplay resumes only on
                    // success.
                    if (!s.ChoosePointOfInterest(point)) break;
                    UiRouter.ResumeGameplay(s);
                    return;
                }
            }
        }

    }

    private sealed class xr
    {
        public Simulation sim;
        internal int fzj(int left, int right)
        {
            // Discovered recipes sort before undiscovered ones: comparing right to left reverses
            // the bool order, where false comes before true; ties fall back to case-insensitive
            // name order.
            int found = sim.Discovered.Contains(right).CompareTo(sim.Discovered.Contains(left));
            if (found != 0) return found;
            return StringComparer.OrdinalIgnoreCase.Compare(
                RecipeBook.CraftedNames[left],RecipeBook.CraftedNames[right]);
        }

    }

    private sealed class xs
    {
        public Graphics g;
        public int pagerY;
        public Item a;
        public Item b;
        internal void fzk(int x, string label, int delta)
        {
            DrawButton(g, x, pagerY, 170, 56, label, false, (s, _) =>
            {
                RecipePanelState p = RecipePanelStates.GetOrCreateValue(s);
                int count = RecipePanelCatalog(s, p.Filter, p.Group).Count;
                // Eight recipes per page, rounded up, with at least one page: 17 recipes gives (17
                // + 7) / 8 = 3 pages, and 0 recipes still gives 1.
                int pg = Math.Max(1, (count + 8 - 1) / 8);
                // Adding pg before the modulo keeps a step back from page 0 non-negative, so it
                // wraps to the last page: (0 - 1 + 3) % 3 = 2.
                s.RecipePage = (s.RecipePage + delta + pg) % pg;
                p.Selected = -1;
                s.RecipesDirty = true;
            }, 18f);
            // The button just drawn is the last one added, and it is marked with its step so it
            // can be told apart from other buttons.
            _infoButtons[^1].PageDelta = delta;
        }

    }

    private sealed class xt
    {
        public int filter;
        internal void fzl(Simulation s, Settings a)
        {
            RecipeSelectFilter(s, filter, null);
        }

    }

    private sealed class xu
    {
        public int group;
        internal void fzm(Simulation s, Settings a)
        {
            RecipeSelectFilter(s, null, group);
        }

    }

    private sealed class xv
    {
        public int recipe;
        internal void fzn(Simulation s, Settings a)
        {
            RecipePanelStates.GetOrCreateValue(s).Selected = recipe;
            s.RecipesDirty = true;
        }

    }

    private sealed class xx
    {
        public int selected;
        public xs fzp;
        internal void fzq(Simulation s, Settings a)
        {
            RecipePanelState p = RecipePanelStates.GetOrCreateValue(s);
            // For a recipe that has not been discovered, the first press only reveals its hint and
            // the next presses go on to the crafting checks; the order is hint, then workbench,
            // then materials, then opening the craft picker.
            if (!s.Discovered.Contains(selected) && !p.RevealedHints.Contains(selected))
            {
                p.RevealedHints.Add(selected);
                s.RecipesDirty = true;
                return;
            }
            if (!s.NearWerkbank)
            {
                RecipeTakeWorkbench(s);
                return;
            }
            if (!RecipeCanMake(s, selected))
            {
                RecipeOpenMaterials(s);
                return;
            }
            s.CraftPickerA = (int)fzp.a;
            s.CraftPickerB = (int)fzp.b;
            s.RecipesOpen = false;
            s.CraftPickerOpen = true;
            s.CraftPickerDirty = true;
        }

    }

    private sealed class xy
    {
        public Simulation sim;
        public WorldRenderer renderer;
        public int failures;
        public System.Text.StringBuilder report;
        public Settings settings;
        public Action fzr;
        public Action fzs;
        public Action fzt;
        public Action fzu;
        public Action fzv;
        public Action fzw;
        public Func<bool> fzx;
        public Action fzy;
        public Func<bool> fzz;
        public Action gaa;
        public Func<bool> gab;
        public Action gac;
        public Func<bool> gad;
        public Action gae;
        public Action gaf;
        public Action gag;
        public Action gah;
        public Action gai;
        public Action gaj;
        public Action gak;
        public Action gal;
        public Action gam;
        public Action gan;
        public Action gao;
        public Action gap;
        public Action gaq;
        public Action gar;
        public Action gas;
        public Action gat;
        public Action gau;
        public Action gav;
        public Action gaw;
        public Action gax;
        public Action gay;
        public Action gaz;
        public Action gba;
        public Action gbb;
        public Action gbc;
        internal void gbd()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal void gbe()
        {
            sim.PauseOpen = true; sim.PausePage = 8; sim.PauseDirty = true;
        }

        internal void gbf()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal void gbg()
        {
            sim.SettingsOpen = true;
            // FindIndex returns -1 when there is no "view" page, and Math.Max turns that into the
            // first page.
            _kitSettingsPage = Math.Max(0, Kit.Settings.Pages.ToList().FindIndex(p => p.Id == "view"));
            sim.SettingsDirty = true;
        }

        internal void gbh()
        {
            sim.SettingsOpen = true;
            _kitSettingsPage = 0;
            sim.SettingsDirty = true;
        }

        internal void gbi()
        {
            sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true;
        }

        internal bool gbj()
        {
            return WorldRenderer.HudBarLogicalSize.Item1 > 180 && !renderer.CleanScreen;
        }

        internal void gbk()
        {
            sim.PointerMode = true;
        }

        internal bool gbl()
        {
            return sim.HudMenuRectNdc.Item3 > sim.HudMenuRectNdc.Item1;
        }

        internal void gbm()
        {
            sim.PointerMode = true; settings.QualityWindowShown = true;
        }

        internal bool gbn()
        {
            return renderer.QualityWindowRectNdc.Item3 > renderer.QualityWindowRectNdc.Item1;
        }

        internal void gbo()
        {
            settings.CleanScreen = true;
        }

        internal bool gbp()
        {
            return renderer.CleanScreen && WorldRenderer.HudBarLogicalSize.Item1 == 56;
        }

        internal void gbq()
        {
            sim.HelpOpen = true; SetHelpSection(sim, 0, 0);
        }

        internal void gbr()
        {
            sim.GamesOpen = true; sim.GamesTab = 1; sim.GamesPage = 0;
        }

        internal void gbs()
        {
            sim.CollectionOpen = true;
        }

        internal void gbt()
        {
            sim.StatsOpen = true; PanelStates.GetOrCreateValue(sim).StatsTab = 2;
        }

        internal void gbu()
        {
            sim.QuestsOpen = true;
        }

        internal void gbv()
        {
            sim.AchievementsOpen = true;
        }

        internal void gbw()
        {
            sim.RecipesOpen = true;
        }

        internal void gbx()
        {
            sim.BlockBookOpen = true; sim.BlockBookFilter = 6; sim.BlockBookPage = 0;
        }

        internal void gby()
        {
            sim.CraftPickerOpen = true; sim.CraftPickerA = 0; sim.CraftPickerB = 0;
        }

        internal void gbz()
        {
            sim.ChestOpen = true; sim.ChestPosKey = 123;
            // The chest gets a copy of the player's inventory, so the chest panel has content and
            // its later changes do not touch the inventory.
            sim.ChestInventories[sim.ChestPosKey] = new Dictionary<int, int>(sim.Inventory);
            PanelStates.GetOrCreateValue(sim).ChestPage = 2;
        }

        internal void gca()
        {
            sim.PauseOpen = true; sim.PausePage = 1;
        }

        internal void gcb()
        {
            sim.PauseOpen = true; sim.PausePage = 0;
        }

        internal void gcc()
        {
            sim.PauseOpen = true; sim.PausePage = 3;
        }

        internal void gcd()
        {
            sim.BestiaryOpen = true;
            foreach (Model m in Models.WildlifeAnimals.Take(8)) sim.Encountered.Add(m.Name);
        }

        internal void gce()
        {
            sim.WelcomeOpen = true; sim.WelcomePage = 0;
        }

        internal void gcf()
        {
            sim.AdventureBookOpen = true;
        }

        internal void gcg()
        {
            sim.LanLobbyOpen = true; sim.LanHostActive = true;
            sim.RemotePlayers = new List<NetRemotePlayer>
            {
                new() { Slot = 2, Name = "Noor", Pos = sim.Player.Position + new Vector3(4, 0, 0) },
                new() { Slot = 3, Name = "Telvatec", Pos = sim.Player.Position + new Vector3(40, 0, 0) },
            };
        }

        internal void gch()
        {
            sim.DiaryOpen = true;
            // The diary is filled only when it is empty; entry 0 is then made long on purpose, to
            // test wrapping and paging of long text.
            if (sim.Diary.Count == 0) for (int i = 0; i < 12; i++) sim.AppendDiaryEntry();
            sim.Diary[0] = "Dag 1: " + string.Concat(Enumerable.Repeat(
                "We vonden een schat, bouwden een huis en gingen met onze dierenvrienden varen. ", 20));
            sim.SelectDiaryEntry(0);
        }

        internal void gci()
        {
            sim.ChatOpen = true; sim.ChatNpcName = "Bakker Bob";
            sim.ChatOptions =
            [
                "Ja graag!",
                "Wat bak je vandaag?",
                "Waar vind ik een boot?"
            ];
            sim.ChatLastReply = "Vandaag bak ik brood voor onze vrienden. " +
                                "Wil je mee op avontuur? Samen zoeken we naar " +
                                "schatten en nemen we de boot naar de overkant.";
        }

        internal void gcj()
        {
            sim.PhotoGalleryOpen = true;
            MemoryPanels.GetOrCreateValue(sim).SelectedPhoto = null;
        }

        internal void gck()
        {
            sim.CharacterEditorOpen = true; sim.CharacterPreviewYaw = 3.8f;
            UpdateCharacterPreview(sim, 0);
        }

        internal void gcl()
        {
            sim.CharacterEditorOpen = true; sim.CharacterPreviewYaw = 3.8f;
            PanelStates.GetOrCreateValue(sim).AppearancePart = 8;
            KitApplyLook(sim, settings, "tovenaar");
            UpdateCharacterPreview(sim, 0);
        }

        internal void gcm(bool ok, string label, ref xz a)
        {
            // HUD check results add to the same failure count as the panel checks.
            if (!ok) failures++;
            string line = $"hud {a.size.Item3}x{a.size.Item4}/players{sim.LocalPlayers}/{label}: {(ok ? "OK" : "FAIL")}";
            report.AppendLine(line);
            Console.WriteLine(line);
        }

        internal void gcn()
        {
            sim.StartSimon(3);
        }

        internal void gco()
        {
            sim.StartTreasureHunt();
        }

        internal void gcp()
        {
            sim.StartCollectRace(18);
        }
    }

    private sealed partial class yb
    {
        public OffscreenSurface surface;
        public string profileDirectory;
        public int ow;
        public int oh;
        public RectangleF refusalPanel;
        public byte[] afterRefusal;
        public byte[] beforeRefusal;
        public string[] photos;
        public xy gcq;
        public Func<byte[]> gcr;
        public Func<byte[]> gcs;
        public Func<byte[]> gct;
        public Func<byte[]> gcu;
        public Func<byte[]> gcv;
        // Renders the frame once for one player, or split across all four.
        internal void gcw(bool split, ref xz a)
        {
            // LocalPlayers is set even for the single view, because later report lines read it and
            // the layout depends on it.
            gcq.sim.LocalPlayers = split ? 4 : 1;
            // In split screen each player gets one quarter: player 0 top left, 1 top right, 2
            // bottom left, 3 bottom right, using (player % 2, player / 2) as the column and row.
            int subW = a.size.Item3 / 2, subH = a.size.Item4 / 2;
            if (!split)
            {
                gcq.renderer.RenderPass(surface, gcq.sim, true, 0, 0, a.size.Item3, a.size.Item4,
                    true, true, 0);
                return;
            }
            // The primary camera and target are swapped out for each player's view; the finally
            // block puts them back even when a render pass throws, so the simulation never keeps
            // another player's camera.
            Camera primary = gcq.sim.Camera;
            RayHit primaryTarget = gcq.sim.Target;
            try
            {
                for (int player = 0; player < 4; player++)
                {
                    gcq.sim.Camera = player switch { 1 => gcq.sim.Camera2, 2 => gcq.sim.Camera3, 3 => gcq.sim.Camera4, _ => primary };
                    gcq.sim.Target = player switch { 1 => gcq.sim.Target2, 2 => gcq.sim.Target3, 3 => gcq.sim.Target4, _ => primaryTarget };
                    // Only player 0's pass gets true for the two flags, so whatever they stand for
                    // happens once per frame and not once per quarter; the last argument is the
                    // player number counting from 1.
                    gcq.renderer.RenderPass(surface, gcq.sim, true,
                        (player % 2) * subW, (player / 2) * subH, subW, subH,
                        player == 0, player == 0, player + 1);
                }
            }
            finally { gcq.sim.Camera = primary; gcq.sim.Target = primaryTarget; }
            // The modal panel is drawn once over the whole split frame after all four views, so it
            // is not cut into quarters.
            gcq.renderer.RenderModalOverlay(surface, gcq.sim);
        }
        internal void gcx(string name, Action open, Func<byte[]> build,
            int imageW, int imageH, Action<byte[], int, int> upload,
            [Optional, DefaultParameterValue(false)] bool split,
            [Optional, DefaultParameterValue(false)] bool editor, ref xz a)
        {
            // Every panel is closed before the next one opens, so one panel left open cannot
            // appear in another panel's capture.
            AuditAllesDicht(gcq.sim);
            open();
            byte[] bitmap = build();
            upload(bitmap, imageW, imageH);
            // The button marked DefaultFocus is the one the keyboard starts on; without one the
            // first button stands in, and with no buttons at all the focus check is skipped.
            UiButton button = _knopDoel?.FirstOrDefault(button => button.DefaultFocus) ??
                _knopDoel?.FirstOrDefault();
            RectangleF panel = editor ? WorldRenderer.CharacterEditorRect(imageW, imageH,
                a.size.Item3, a.size.Item4) : CenterRect(imageW, imageH, a.size.Item3, a.size.Item4);
            // The pointer is hidden so that only the keyboard focus border shows on the hovered
            // button and the focus check judges that border alone.
            gcq.sim.PointerVisible = false;
            // The focus rectangle goes from bitmap pixels to NDC; bitmap y runs downward, so
            // Rect.Bottom feeds the lower NDC edge through imageH - Bottom and Rect.Top feeds the
            // upper one.
            gcq.sim.HoveredButtonRectNdc = button == null ? default :
                (panel.Left + button.Rect.Left * panel.Width / imageW,
                 panel.Top + (imageH - button.Rect.Bottom) * panel.Height / imageH,
                 panel.Left + button.Rect.Right * panel.Width / imageW,
                 panel.Top + (imageH - button.Rect.Top) * panel.Height / imageH);
            gcw(split, ref a);
            byte[] pixels = surface.Capture();
            string capture = $"{name}-{a.size.Item3}x{a.size.Item4}.png";
            SaveRgbaAsPng(pixels, a.size.Item3, a.size.Item4,
                Path.Combine(profileDirectory, capture));
            // Every panel has to fit what it drew: an edge inside the picture
            // at a different place in the panel is a title or a button off
            // the screen.
            int edges = 0;
            // The probes sit 18 bitmap pixels inside the middle of each edge, so a title, border
            // or button cut off on any side makes that probe differ and drops the count below 4.
            foreach (var (px, py) in new[] { (18, imageH / 2), (imageW - 18, imageH / 2),
                (imageW / 2, 18), (imageW / 2, imageH - 18) })
            {
                // Maps a point in the panel bitmap to a framebuffer pixel: panel is in NDC, so
                // (Left + 1) * width / 2 turns its left edge into pixels, and px * panel.Width *
                // width / (2 * imageW) adds the offset scaled from bitmap size to screen size. For
                // a 1100-wide bitmap filling NDC 0..1 on a 1920 screen, px = 18 lands near 960 +
                // 18 * 960 / 1100 ≈ 975.
                int x = Math.Clamp((int)((panel.Left + 1) * a.size.Item3 / 2f + px *
                    panel.Width * a.size.Item3 / (2f * imageW)), 0, a.size.Item3 - 1);
                // The vertical mapping starts from 1 - panel.Bottom because NDC y grows upward
                // while pixel rows grow downward; the clamp keeps a panel hanging off the screen
                // from indexing outside the capture.
                int y = Math.Clamp((int)((1.0f - panel.Bottom) * a.size.Item4 / 2f +
                    py * panel.Height * a.size.Item4 / (2f * imageH)), 0, a.size.Item4 - 1);
                // Both buffers are RGBA with four bytes per pixel, so the index is (row * width +
                // column) * 4; only the first three channels are compared, so alpha never decides
                // a match.
                int actual = (y * a.size.Item3 + x) * 4;
                int page = (py * imageW + px) * 4;
                if (Enumerable.Range(0, 3).Max(c =>
                        Math.Abs(pixels[actual + c] - bitmap[page + c])) <= 38) edges++;
            }
            // The keyboard target has to carry the focus border.
            bool focus = button == null ||
                HasFocusBorder(pixels, a.size.Item3, a.size.Item4,
                gcq.sim.HoveredButtonRectNdc);
            bool ok = edges == 4 && focus;
            if (!ok) gcq.failures++;
            gcq.report.AppendLine($"{capture}: {(ok ? "OK" : "FAIL")} " +
                $"panelEdges={edges}/4 focus={focus} players={gcq.sim.LocalPlayers}");
            // The last non-empty report line is the one just appended; splitting on NewLine with
            // RemoveEmptyEntries skips the trailing newline that AppendLine leaves.
            string[] lines = gcq.report.ToString().Split(Environment.NewLine,
                StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        // A control surface made of a panel and buttons on it: every button
        // has to lie inside the panel the player is shown, and no two buttons
        // may overlap.
        internal void gcy(string name, Action open, Func<byte[]> build,
            Action<byte[], int, int> upload, Func<(int, int)> size2,
            [Optional, DefaultParameterValue(false)] bool split, ref xz a)
        {
            AuditAllesDicht(gcq.sim);
            open();
            byte[] bitmap = build();
            var (iw, ih) = size2();
            upload(bitmap, iw, ih);
            List<UiButton> buttons = _knopDoel;
            RectangleF panel = CenterRect(iw, ih, a.size.Item3, a.size.Item4);
            UiButton keyboardTarget = buttons?.FirstOrDefault(button => button.DefaultFocus) ?? buttons?.FirstOrDefault();
            gcq.sim.PointerVisible = false;
            gcq.sim.HoveredButtonRectNdc = keyboardTarget == null ? default :
                (panel.Left + keyboardTarget.Rect.Left * panel.Width / iw,
                 panel.Top + (ih - keyboardTarget.Rect.Bottom) * panel.Height / ih,
                 panel.Left + keyboardTarget.Rect.Right * panel.Width / iw,
                 panel.Top + (ih - keyboardTarget.Rect.Top) * panel.Height / ih);
            gcw(split, ref a);
            byte[] pixels = surface.Capture();
            string capture = $"{name}-{a.size.Item3}x{a.size.Item4}.png";
            SaveRgbaAsPng(pixels, a.size.Item3, a.size.Item4, Path.Combine(profileDirectory, capture));
            // Button rectangles are in bitmap pixels, so being inside means lying within 0..iw and
            // 0..ih of the panel image the player is shown.
            bool inside = buttons != null && buttons.All(b =>
                b.Rect.Left >= 0 && b.Rect.Top >= 0 &&
                b.Rect.Right <= iw && b.Rect.Bottom <= ih);
            bool apart = true;
            // Every pair is checked once (j starts at i + 1); touching is enough to fail, because
            // IntersectsWith is true for any shared area.
            if (buttons != null)
                for (int i = 0; i < buttons.Count; i++)
                    for (int j = i + 1; j < buttons.Count; j++)
                        if (buttons[i].Rect.IntersectsWith(buttons[j].Rect)) apart = false;
            bool focus = keyboardTarget == null || HasFocusBorder(pixels, a.size.Item3, a.size.Item4,
                gcq.sim.HoveredButtonRectNdc);
            // A panel with no buttons fails here even though inside and apart are then trivially
            // true, because a control surface must offer at least one button.
            bool ok = inside && apart && focus && (buttons?.Count ?? 0) > 0;
            if (!ok) gcq.failures++;
            gcq.report.AppendLine($"{capture}: {(ok ? "OK" : "FAIL")} " +
                $"buttons={buttons?.Count} inside={inside} apart={apart} focus={focus} panel={iw}x{ih}");
            string[] lines = gcq.report.ToString().Split(Environment.NewLine,
                StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        internal byte[] gcz()
        {
            return BuildPauseImage(gcq.sim, PauseWidth, PauseHeight(gcq.sim),
                out ow, out oh);
        }

        internal byte[] gda()
        {
            return BuildPauseImage(gcq.sim, PauseWidth, PauseHeight(gcq.sim),
                out ow, out oh);
        }

        internal byte[] gdb()
        {
            return BuildSettingsImage(gcq.sim, gcq.sim.WorldSeed, gcq.settings,
                SettingsWidth, SettingsHeight(gcq.sim), out ow, out oh);
        }

        internal byte[] gdc()
        {
            return BuildPauseImage(gcq.sim, PauseWidth, PauseHeight(gcq.sim),
                out ow, out oh);
        }

        internal byte[] gdd()
        {
            return BuildSettingsImage(gcq.sim, gcq.sim.WorldSeed, gcq.settings,
                SettingsWidth, SettingsHeight(gcq.sim), out ow, out oh);
        }

        internal byte[] gde()
        {
            return BuildSettingsImage(gcq.sim, gcq.sim.WorldSeed, gcq.settings,
                SettingsWidth, SettingsHeight(gcq.sim), out ow, out oh);
        }

        internal byte[] gdf()
        {
            return BuildPauseImage(gcq.sim, PauseWidth, PauseHeight(gcq.sim),
                out ow, out oh);
        }

        internal void gdg(string name, Action setup, Func<bool> proof, ref xz a)
        {
            AuditAllesDicht(gcq.sim);
            // Pointer mode, clean screen and the quality window are reset before each setup, so
            // each HUD check starts from the same base and switches on only what it tests.
            gcq.sim.PointerMode = false; gcq.settings.CleanScreen = false;
            gcq.settings.QualityWindowShown = false;
            // Clearing the cached bar and quality keys forces the HUD to rebuild instead of
            // reusing the layout from the previous check.
            _kitBarKey = _kitQualityKey = "";
            gcq.sim.HoveredButtonRectNdc = default;
            setup();
            // The HUD is updated both before and after the render: the first pass lays the bar out
            // for the new setup, and the second takes in sizes the render itself produced, which
            // the proof then reads.
            KitUpdateHud(gcq.renderer, gcq.sim, gcq.settings);
            gcw(false, ref a);
            KitUpdateHud(gcq.renderer, gcq.sim, gcq.settings);
            byte[] framebuffer = surface.Capture();
            string file = $"{name}-{a.size.Item3}x{a.size.Item4}.png"; SaveRgbaAsPng(framebuffer, a.size.Item3, a.size.Item4, Path.Combine(profileDirectory, file));
            bool ok = proof();
            if (!ok) gcq.failures++;
            gcq.report.AppendLine($"{file}: {(ok ? "OK" : "FAIL")} bar={WorldRenderer.HudBarLogicalSize.Item1}x{WorldRenderer.HudBarLogicalSize.Item2} quality={gcq.renderer.QualityWindowRectNdc} clean={gcq.renderer.CleanScreen}");
            string[] lines = gcq.report.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine(lines[^1]);
        }
        internal byte[] gdh()
        {
            return BuildHelpImage(0, HelpWidth, HelpHeight(0), out ow, out oh,
                gcq.sim);
        }

        internal byte[] gdi()
        {
            return BuildGamesImage(gcq.sim, 1000, GamesHeight(),
                out ow, out oh);
        }
    }
}
