namespace ValteTor.Common.Browser;

/// <summary>One series of a figure collection, with its completion tally.</summary>
public sealed record BrowserFigureSeries(
	int Id, string Name, int Found, int Total, bool Complete, bool BonusGranted, bool Selected);

/// <summary>
/// One collectible figure; Series refers to a BrowserFigureSeries Id, and ActionReason accompanies
/// CanAct.
/// </summary>
public sealed record BrowserFigure(
	int Id,
	int Series,
	string Name,
	string ModelKey,
	bool Found,
	int MeetCount,
	string Hint,
	bool Nearby,
	bool CanAct,
	string ActionReason,
	string[] Actions,
	bool Driveable);
