/*
 * Five parameterless registration methods on the partial Models class each issue a fixed run of
 * calls to B, CharacterRound and CharacterEyes with literal floats and Tile values, then call Add
 * once with a display string, an empty collection and Behavior.Walk. Each method puts some calls
 * in a loop over side values -1 and 1 that multiplies the first argument, so those calls run twice
 * with opposite-signed first values. The other calls run once, all before Add, so Add is always
 * the final call in each method.
 */
namespace ValteTor.Core;

public static partial class Models
{
    private static void RegisterMickeyMouse()
    {
        // side takes -1 then 1, so side * .11f gives -.11 then .11 while every other argument of
        // that call stays unchanged.
        foreach (float side in new[] { -1f, 1f })
        {
            // Some calls in the loop pass a trailing true and others omit it, so the same helper
            // is used with and without that extra argument.
            B(side * .11f, .25f, 0, .12f, .34f, .14f, Tile.Slate, true); CharacterRound(side * .12f, .06f, .06f, .2f, .12f, .28f, Tile.Chocolate, true);
            B(side * .28f, .72f, 0, .09f, .3f, .12f, Tile.Slate, true); CharacterRound(side * .29f, .54f, .02f, .11f, .1f, .12f, Tile.Slate, true);
            B(side * .16f, 1.52f, -.02f, .12f, .22f, .06f, Tile.Slate); B(side * .16f, 1.52f, .015f, .07f, .15f, .02f, Tile.WoolPink);
            B(side * .12f, .86f, .16f, .05f, .2f, .02f, Tile.WoolBlue);
        }
        // Calls outside the loop pass 0 as the first argument, so they run once and are not
        // paired.
        B(0, .66f, 0, .4f, .42f, .3f, Tile.Slate);
        B(0, .52f, .01f, .42f, .24f, .31f, Tile.WoolBlue); B(0, .6f, .165f, .06f, .06f, .02f, Tile.Gold);
        B(0, .4f, -.22f, .04f, .04f, .24f, Tile.WoolPink);
        CharacterRound(0, 1.15f, 0, .42f, .4f, .36f, Tile.Slate);
        B(0, 1.08f, .2f, .14f, .1f, .12f, Tile.Slate); B(0, 1.09f, .27f, .05f, .05f, .03f, Tile.WoolPink);
        CharacterEyes(.09f, 1.2f, .18f, Tile.Chocolate);
        // The empty [] collection expression passes no items for Add's second parameter.
        Add("Mickey Mouse", [], Behavior.Walk);
    }
    private static void RegisterMinnieMouse()
    {
        // Same -1/1 pairing as above: side * .3f yields -.3 and .3, so each looped call appears
        // twice.
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .12f, .24f, 0, .13f, .32f, .15f, Tile.WoolWhite, true); CharacterRound(side * .13f, .06f, .07f, .2f, .12f, .3f, Tile.WoolWhite, true);
            B(side * .3f, .74f, 0, .1f, .32f, .13f, Tile.WoolWhite, true); CharacterRound(side * .31f, .55f, .02f, .12f, .11f, .13f, Tile.WoolWhite, true);
            B(side * .09f, 1.62f, -.02f, .1f, .42f, .07f, Tile.WoolWhite); B(side * .09f, 1.62f, .02f, .05f, .34f, .02f, Tile.WoolPink);
        }
        B(0, .68f, 0, .44f, .46f, .32f, Tile.WoolWhite);
        B(0, .6f, .17f, .36f, .5f, .03f, Tile.Sand); B(0, .9f, .18f, .2f, .03f, .02f, Tile.Sand);
        CharacterRound(0, .42f, -.2f, .14f, .14f, .12f, Tile.WoolWhite);
        CharacterRound(0, 1.18f, 0, .44f, .4f, .38f, Tile.WoolWhite);
        B(0, 1.1f, .2f, .05f, .04f, .03f, Tile.WoolPink);
        CharacterEyes(.1f, 1.22f, .19f, Tile.Chocolate);
        B(0, 1.4f, 0, .46f, .08f, .4f, Tile.WoolWhite); CharacterRound(0, 1.5f, 0, .34f, .16f, .3f, Tile.WoolWhite);
        Add("Minnie Mouse", [], Behavior.Walk);
    }
    private static void RegisterElsa()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            // The looped CharacterRound call here omits the trailing true that the looped B calls
            // on the lines above pass.
            B(side * .12f, .32f, 0, .15f, .5f, .17f, Tile.Slate, true); B(side * .12f, .05f, .04f, .18f, .1f, .26f, Tile.Ice, true);
            B(side * .3f, .98f, 0, .13f, .42f, .16f, Tile.Ice, true); B(side * .3f, .74f, .01f, .12f, .1f, .15f, Tile.Slate, true);
            CharacterRound(side * .3f, 1.22f, 0, .2f, .14f, .2f, Tile.Ice);
        }
        B(0, .66f, 0, .44f, .2f, .28f, Tile.Slate); B(0, .98f, 0, .42f, .46f, .28f, Tile.Ice);
        B(0, .98f, .145f, .08f, .3f, .02f, Tile.WoolBlue); B(0, .95f, -.18f, .5f, .8f, .04f, Tile.WoolBlue);
        CharacterRound(0, 1.4f, 0, .34f, .34f, .32f, Tile.Ice);
        B(0, 1.4f, .16f, .24f, .06f, .02f, Tile.Slate);
        CharacterEyes(.06f, 1.4f, .17f, Tile.Diamond);
        B(0, 1.6f, 0, .06f, .14f, .3f, Tile.Diamond);
        Add("Elsa", [], Behavior.Walk);
    }
    private static void RegisterOlaf()
    {
        // Olaf uses no side multiplier on these calls; each has first argument 0 and runs once.
        CharacterRound(0, .3f, 0, .6f, .56f, .56f, Tile.WoolWhite); CharacterRound(0, .8f, 0, .46f, .44f, .44f, Tile.WoolWhite);
        CharacterRound(0, 1.18f, 0, .34f, .34f, .34f, Tile.WoolWhite);
        // Repeats one B call with second argument .7 and then .84, keeping every other argument
        // fixed.
        foreach (float y in new[] { .7f, .84f }) B(0, y, .22f, .05f, .05f, .02f, Tile.Slate);
        // Pairs each call with first arguments -.36/.36 and -.5/.5.
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .36f, .86f, 0, .28f, .04f, .04f, Tile.Chocolate, true);
            B(side * .5f, .92f, 0, .04f, .12f, .04f, Tile.Chocolate, true);
        }
        // The second call's first argument .1f sits outside any loop, so it is issued once and has
        // no negative partner.
        B(0, 1.02f, 0, .38f, .08f, .38f, Tile.WoolRed); B(.1f, .9f, .18f, .08f, .2f, .04f, Tile.WoolRed);
        CharacterEyes(.07f, 1.24f, .16f, Tile.Slate);
        B(0, 1.18f, .22f, .05f, .05f, .12f, Tile.WoolOrange);
        B(0, 1.36f, 0, .36f, .03f, .36f, Tile.Slate); B(0, 1.48f, 0, .24f, .22f, .24f, Tile.Slate);
        Add("Pebble the Snowman", [], Behavior.Walk);
    }
    private static void RegisterStitch()
    {
        // side * .14f gives -.14 and .14; the CharacterRound in this loop without a trailing true
        // runs twice like the rest.
        foreach (float side in new[] { -1f, 1f })
        {
            B(side * .14f, .18f, 0, .12f, .28f, .14f, Tile.WoolYellow, true); CharacterRound(side * .15f, .05f, .05f, .18f, .1f, .24f, Tile.WoolYellow, true);
            B(side * .3f, .56f, 0, .08f, .3f, .1f, Tile.WoolYellow, true);
            B(side * .1f, 1.16f, 0, .03f, .2f, .03f, Tile.WoolYellow); CharacterRound(side * .1f, 1.28f, 0, .07f, .07f, .07f, Tile.WoolPink);
        }
        CharacterRound(0, .52f, 0, .44f, .46f, .36f, Tile.WoolYellow); CharacterRound(0, .5f, .15f, .26f, .28f, .06f, Tile.Sand);
        CharacterRound(0, .92f, 0, .46f, .36f, .4f, Tile.WoolYellow);
        CharacterRound(0, .96f, .19f, .2f, .2f, .04f, Tile.WoolWhite); B(0, .96f, .215f, .08f, .08f, .02f, Tile.Slate);
        B(0, .8f, .2f, .16f, .03f, .02f, Tile.Slate);
        // Add runs only after all looped and single calls above.
        Add("Stitch", [], Behavior.Walk);
    }
}
