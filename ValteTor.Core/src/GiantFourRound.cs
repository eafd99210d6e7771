using System.Numerics;

namespace ValteTor.Core;

// Four in a row on a rack large enough to walk along: the player stands in front of a lane
// and drops a disc into that column, against a second player or the computer.
public sealed class GiantFourRound(GardenVenue venue, int seed) : GardenRound(venue, seed)
	{
		/// <summary>
		/// The game holds the authoritative board; this copy fills in only when a falling disc
		/// lands, so a disc in the air is not yet drawn as resting.
		/// </summary>
		private readonly FourInRowGame _game = new();
		/// <summary>
		/// Cell index is row * 7 + column with row 0 at the top, so a drop searches upward from row
		/// 5.
		/// </summary>
		private readonly int[] _cells = new int[42];
		private readonly List<int> _wins = [];
		/// <summary>
		/// -1 means no disc is falling; while one falls, input and the computer wait.
		/// </summary>
		private int _fallCell = -1, _fallPiece;
		private float _fallY, _fallV, _computerDelay;
		public FourInRowGame Game => _game;
		public override int[] BoardCells => _cells;
		// Tap rather than aim: the rack is far too wide to frame by clicking its middle, so
		// here the feet say which column you mean.
		public override GardenActionStyle Style => GardenActionStyle.Tap;
		protected override bool Busy => _fallCell >= 0;

		protected override void Tap(int side, Vector3 feet, Vector2 aim)
		{
			if(feet.Z < -1.6f || feet.Z > 6.5f)
			{ Say("Ga op een van de zeven banen voor het rek staan.", 3.5f); return; }
			int column = GardenFourGeometry.ColumnAt(feet.X);
			if(column < 0) { Say("Hier is geen kolom: loop naar een van de zeven gekleurde banen.", 3.5f); return; }
			Drop(column);
		}

		private void Drop(int column)
		{
			int land = -1;
			// Row 5 is the bottom, so the first empty cell from there is where the disc comes to
			// rest.
			for(int r = 5; r >= 0; r--)
				if(_cells[r * 7 + column] == 0) { land = r * 7 + column; break; }
			if(land < 0) { Say($"Kolom {column + 1} is vol. Kies een andere kolom.", 3.5f); return; }
			// Capture the side before the game's drop, which moves the turn on.
			int who = Turn;
			// The landing cell comes from this copy, which still lacks any falling disc; that is
			// harmless because Busy blocks a second drop until the first lands.
			if(!_game.Drop(column)) return;
			Begin(land, who);
		}

		private void Begin(int cell, int side)
		{
			_fallCell = cell; _fallPiece = side + 1; _fallY = 7.2f; _fallV = 0f;
			// Turn follows the game after every drop, so two humans alternate and the computer
			// takes side 1.
			Turn = _game.HumanTurn ? 0 : 1;
			// The computer waits 0.6 s after each drop, counted only once the disc has landed.
			_computerDelay = 0.6f;
			Touch();
		}

		protected override void Advance(float dt)
		{
			if(_fallCell >= 0)
			{
				// Gravity of 14 units per second squared, starting from rest at height 7.2.
				_fallV -= 14f * dt;
				_fallY += _fallV * dt;
				float rest = GardenFourGeometry.RowY(_fallCell / 7);
				// The disc snaps into its cell on the first frame that it reaches or passes its
				// row's height, so a large dt never leaves it below the slot.
				if(_fallY <= rest)
				{
					_cells[_fallCell] = _fallPiece;
					_fallCell = -1;
					Touch();
					// The win is shown only after the last disc has landed, not when it is
					// dropped.
					if(_game.Winner != 0) { FindWins(); Finish(_game.Winner); }
				}
				return;
			}
			if(Finished || !ComputerThinking) return;
			_computerDelay -= dt;
			if(_computerDelay > 0f) return;
			// The game knows which column it played; the fall wants the cell it lands in.
			byte[] before = new byte[42];
			// Snapshot the board so the one changed cell afterwards gives where the computer's
			// disc lands.
			for(int i = 0; i < before.Length; i++) before[i] = _game.Cells[i];
			if(!_game.PlayComputer()) return;
			for(int i = 0; i < before.Length; i++)
				if(before[i] != _game.Cells[i]) { Begin(i, 1); return; }
		}

		private void FindWins()
		{
			_wins.Clear();
			int who = _game.Winner;
			// A draw (3) or no winner leaves nothing to highlight.
			if(who is not (1 or 2)) return;
			// FourInRowGame keeps its own table; this is only for shining the winning four.
			(int dr, int dc)[] steps = [(0, 1), (1, 0), (1, 1), (1, -1)];
			for(int r = 0; r < 6; r++)
				for(int c = 0; c < 7; c++)
					foreach(var (dr, dc) in steps)
					{
						int er = r + dr * 3, ec = c + dc * 3;
						// Only the first cell of each four is visited, with the far end checked
						// here, so every line lies fully on the board; a cell shared by two lines
						// is added twice.
						if(er < 0 || er >= 6 || ec < 0 || ec >= 7) continue;
						bool all = true;
						for(int i = 0; i < 4; i++)
							if(_game.Cells[(r + dr * i) * 7 + c + dc * i] != who) { all = false; break; }
						if(all) for(int i = 0; i < 4; i++)
							_wins.Add((r + dr * i) * 7 + c + dc * i);
					}
		}

		public override string Score
		{
			get
			{
				// Counts landed discs only, so a disc in the air is not counted until it lands.
				int filled = 0;
				foreach(int c in _cells) if(c != 0) filled++;
				return $"{SideName(0)} rood · {SideName(1).ToLowerInvariant()} geel · {filled}/42 schijven";
			}
		}

		public override string Hint(int side, bool touch)
		{
			if(Finished) return ResultText;
			if(side != Turn) return SecondHuman ? "Je medespeler is aan zet." : "De computer kiest een kolom…";
			string verb = touch ? "de knop Gooi erin" : "Spatie of de muisknop";
			return $"Loop langs het rek, ga voor een kolom staan en druk {verb}. Vier op een rij wint!";
		}
		public override string ActionLabel(int side) => "Gooi erin";
		public override string ResultText => Winner switch
		{
			1 => SecondHuman ? "Speler 1 heeft vier op een rij!" : "Vier op een rij! Je wint van de computer.",
			2 => SecondHuman ? "Speler 2 heeft vier op een rij!" : "De computer heeft vier op een rij.",
			3 => "Het rek is vol: gelijkspel.",
			_ => ""
		};

		// ---- The rack --------------------------------------------------

		// A disc stands on edge in the rack, red for the first side and yellow for the second.
		private static void Disc(GardenPartList parts, float x, float y, int piece)
			=> parts.Part("4032a", piece == 1 ? 21 : 24,
				x, y, -2.9f, 0f, MathF.PI / 2f, 0f);

		// The rack: a disc and three markers on each lane, the gulley pieces and the bars
		// across the bottom and top, posts at both ends, and a start post, parasol and
		// planters around it.
		public static void Scenery(GardenPartList parts)
		{
			parts.Tiles(-6, 7, 12, 4, 194);
			parts.Lawn(28);
			for(int c = 0; c < 7; c++)
			{
				float x = GardenFourGeometry.ColumnX(c);
				int colour = c % 2 == 0 ? 21 : 24;
				parts.Part("4032a", colour, x, 0f, 1.5f, 0f, 0f, 0f);
				parts.Part("6141", colour, x, 0f, -0.5f, 0f, 0f, 0f);
				parts.Part("6141", colour, x, 0f, 3.5f, 0f, 0f, 0f);
				parts.Part("6141", colour, x, 0f, 5.5f, 0f, 0f, 0f);
			}
			float gulleyZ = -3f;
			float gulleyY = 0.8f;
			// Eight dividers for seven lanes, 1.2 apart, centred on the rack.
			for(int g = 0; g <= 7; g++)
			{
				float bx = (g - 3.5f) * 1.2f + 0.1f;
				parts.Part("60479", 23, bx, gulleyY + 3f, gulleyZ, 0f, 0f, MathF.PI / 2f);
			}
			parts.Part("2465", 23, 0f, gulleyY - 0.6f, gulleyZ, 0f, 0f, 0f);
			parts.Part("2465", 23, 0f, gulleyY + 6f, gulleyZ, 0f, 0f, 0f);
			for(int side = -1; side <= 1; side += 2)
			{
				float x = side * 4.5f;
				for(int height = 0; height < 4; height++)
					parts.Part("14716", 24, x, height * 1.8f, gulleyZ, 0f, 0f, 0f);
				parts.Part("3958", 24, x, 0f, gulleyZ, 0f, 0f, 0f);
			}
			parts.StartPost(4.5f, 9f, 23);
			parts.Part("4032a", 21, 4.5f, 3.4f, 9.2f, 0f, MathF.PI / 2f, 0f);
			parts.Parasol(-7.5f, 9f, 1);
			parts.Planter(7.5f, 8f, 222);
			parts.Planter(-7.5f, -5f, 222);
			parts.Planter(7.5f, -5f, 222);
		}

		public override void Pieces(GardenPartList parts)
		{
			for(int i = 0; i < _cells.Length; i++)
			{
				int piece = _cells[i];
				if(piece == 0) continue;
				float x = GardenFourGeometry.ColumnX(i % 7);
				float rest = GardenFourGeometry.RowY(i / 7);
				Disc(parts, x, rest, piece);
				if(_wins.Contains(i)) parts.Part("6141", 1, x, rest, -2.7f, 0f, MathF.PI / 2f, 0f);
			}
			if(_fallCell >= 0)
				Disc(parts, GardenFourGeometry.ColumnX(_fallCell % 7), _fallY, _fallPiece);
			// A disc above the aimed column, and a marker on the lane the feet stand in.
			if(!ShowAim) return;
			float feetZ = FeetLocal.Z;
			// The same lane bounds as Tap, so the marker shows exactly the column a tap would drop
			// into.
			int aimed = feetZ >= -1.6f && feetZ <= 6.5f
				? GardenFourGeometry.ColumnAt(FeetLocal.X) : -1;
			if(aimed >= 0)
			{
				Disc(parts, GardenFourGeometry.ColumnX(aimed), 7.3f, Turn + 1);
				int colour = Turn == 0 ? 21 : 24;
				parts.Part("4032a", colour, GardenFourGeometry.ColumnX(aimed), 0f, 1.5f, 0f, 0f, 0f);
			}
		}

		public override void Spots(List<Vector3> spots)
		{
			// One spot on each lane in front of the rack.
			for(int c = 0; c < 7; c++)
				spots.Add(Venue.ToWorld(new Vector3(GardenFourGeometry.ColumnX(c), 0f, 1.5f)));
		}

		public override Vector3? Goal(int side) => null;
	}
