namespace ValteTor.Core;

public static partial class Models
{
    // ---------------- Donald Duck ----------------
    private static void RegisterDonaldDuck()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            // Orange legs ending in wide flat feet.
            B(side * .1f, .2f, 0, .08f, .28f, .09f, Tile.WoolOrange, true);
            B(side * .12f, .03f, .09f, .18f, .06f, .3f, Tile.WoolOrange, true);
            // Sailor-shirt sleeves with white hands.
            B(side * .29f, .7f, 0, .1f, .3f, .13f, Tile.WoolBlue, true);
            CharacterRound(side * .3f, .52f, .02f, .12f, .11f, .12f, Tile.WoolWhite, true);
        }
        // A white body in a short blue sailor shirt with a red bow.
        CharacterRound(0, .55f, 0, .44f, .42f, .38f, Tile.WoolWhite);
        B(0, .76f, 0, .42f, .26f, .34f, Tile.WoolBlue);
        B(0, .92f, .16f, .2f, .07f, .03f, Tile.WoolRed);
        // The tail feathers stick out at the back.
        B(0, .5f, -.22f, .16f, .1f, .1f, Tile.WoolWhite);
        // Head with the long orange bill and the blue sailor cap.
        CharacterRound(0, 1.16f, 0, .4f, .38f, .36f, Tile.WoolWhite);
        B(0, 1.09f, .23f, .2f, .07f, .18f, Tile.WoolOrange);
        CharacterEyes(.08f, 1.22f, .17f, Tile.WoolBlue);
        B(0, 1.38f, 0, .3f, .1f, .28f, Tile.WoolBlue);
        B(0, 1.44f, 0, .22f, .04f, .2f, Tile.Slate);
        Add("Donald Duck", [], Behavior.Walk);
    }

    // ---------------- Goofy ----------------
    private static void RegisterGoofy()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            // Long blue trouser legs and big brown shoes.
            B(side * .11f, .34f, 0, .12f, .6f, .14f, Tile.WoolBlue, true);
            CharacterRound(side * .12f, .05f, .08f, .2f, .1f, .34f, Tile.Chocolate, true);
            // Orange sleeves and white gloves.
            B(side * .29f, .98f, 0, .1f, .38f, .13f, Tile.WoolOrange, true);
            CharacterRound(side * .3f, .75f, .02f, .13f, .12f, .13f, Tile.WoolWhite, true);
            // Long drooping ears.
            B(side * .2f, 1.5f, -.04f, .06f, .32f, .12f, Tile.Slate);
        }
        // A tall orange shirt under a black waistcoat.
        B(0, .97f, 0, .4f, .5f, .28f, Tile.WoolOrange);
        B(0, .97f, -.01f, .42f, .48f, .27f, Tile.Slate);
        B(0, .97f, .135f, .16f, .48f, .02f, Tile.WoolOrange);
        // The long face with its snout, black nose and buck teeth.
        CharacterRound(0, 1.44f, 0, .34f, .34f, .32f, Tile.Slate);
        CharacterRound(0, 1.38f, .18f, .22f, .18f, .22f, Tile.Sand);
        B(0, 1.44f, .3f, .08f, .06f, .04f, Tile.Slate);
        B(0, 1.3f, .28f, .08f, .05f, .02f, Tile.WoolWhite);
        CharacterEyes(.06f, 1.54f, .16f, Tile.Slate);
        // The green hat.
        B(0, 1.66f, 0, .26f, .16f, .26f, Tile.WoolGreen);
        Add("Goofy", [], Behavior.Walk);
    }

    // ---------------- Pluto ----------------
    private static void RegisterPluto()
    {
        // Four yellow legs: a pair at the front and a pair at the back.
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -.22f, .22f })
            {
                B(side * .12f, .16f, z, .09f, .3f, .1f, Tile.WoolYellow, true);
                CharacterRound(side * .12f, .03f, z + .03f, .12f, .06f, .14f, Tile.WoolYellow, true);
            }
        // The long body, the thin tail and the green collar.
        CharacterRound(0, .42f, 0, .3f, .26f, .66f, Tile.WoolYellow);
        B(0, .56f, -.4f, .04f, .04f, .2f, Tile.WoolYellow);
        B(0, .58f, .32f, .24f, .05f, .08f, Tile.WoolGreen);
        // Head with a long snout, a black nose and long black ears.
        CharacterRound(0, .72f, .4f, .26f, .26f, .28f, Tile.WoolYellow);
        B(0, .66f, .6f, .12f, .1f, .16f, Tile.WoolYellow);
        B(0, .69f, .69f, .08f, .07f, .04f, Tile.Slate);
        CharacterEyes(.06f, .78f, .53f, Tile.Slate);
        foreach (float side in new[] { -1f, 1f })
            B(side * .15f, .7f, .36f, .04f, .22f, .1f, Tile.Slate);
        Add("Pluto", [], Behavior.Walk);
    }

    // ---------------- Simba ----------------
    private static void RegisterSimba()
    {
        // Four sandy legs with lighter paws.
        foreach (float side in new[] { -1f, 1f })
            foreach (float z in new[] { -.2f, .2f })
            {
                B(side * .12f, .15f, z, .1f, .28f, .11f, Tile.Sand, true);
                CharacterRound(side * .12f, .03f, z + .02f, .12f, .06f, .14f, Tile.Cheese, true);
            }
        // The body, the tail with its dark tuft, and the cub's small mane of fur.
        CharacterRound(0, .4f, 0, .3f, .26f, .58f, Tile.Sand);
        B(0, .5f, -.36f, .04f, .04f, .18f, Tile.Sand);
        CharacterRound(0, .5f, -.46f, .08f, .08f, .08f, Tile.Chocolate);
        // Head with a light muzzle, a dark nose, round ears and a tuft of hair on top.
        CharacterRound(0, .68f, .34f, .3f, .28f, .28f, Tile.Sand);
        CharacterRound(0, .62f, .5f, .16f, .1f, .08f, Tile.Cheese);
        B(0, .66f, .55f, .05f, .04f, .02f, Tile.Chocolate);
        CharacterEyes(.07f, .74f, .48f, Tile.WoolOrange);
        foreach (float side in new[] { -1f, 1f })
            CharacterRound(side * .12f, .84f, .3f, .08f, .08f, .04f, Tile.Sand);
        B(0, .86f, .36f, .06f, .06f, .08f, Tile.WoolOrange);
        Add("Simba", [], Behavior.Walk);
    }

    // ---------------- Ariel ----------------
    private static void RegisterAriel()
    {
        // A green mermaid tail that ends in a wide fin.
        CharacterRound(0, .3f, 0, .3f, .5f, .26f, Tile.WoolGreen);
        CharacterRound(0, .62f, 0, .34f, .2f, .28f, Tile.WoolGreen);
        B(0, .05f, .08f, .44f, .08f, .22f, Tile.WoolGreen);
        foreach (float side in new[] { -1f, 1f })
        {
            // Bare arms.
            B(side * .25f, .94f, 0, .09f, .34f, .11f, Tile.Sand, true);
            CharacterRound(side * .26f, .75f, .02f, .1f, .09f, .1f, Tile.Sand, true);
            // The purple shell top.
            CharacterRound(side * .08f, 1f, .12f, .12f, .1f, .06f, Tile.WoolPurple);
        }
        B(0, .9f, 0, .3f, .36f, .22f, Tile.Sand);
        // Head and the long red hair that falls down the back.
        CharacterRound(0, 1.3f, 0, .32f, .32f, .3f, Tile.Sand);
        CharacterEyes(.06f, 1.32f, .15f, Tile.WoolBlue);
        B(0, 1.21f, .15f, .07f, .02f, .02f, Tile.WoolRed);
        CharacterRound(0, 1.44f, -.02f, .38f, .16f, .34f, Tile.WoolRed);
        B(0, 1.1f, -.17f, .36f, .62f, .1f, Tile.WoolRed);
        Add("Ariel", [], Behavior.Walk);
    }

    // ---------------- Rapunzel ----------------
    private static void RegisterRapunzel()
    {
        foreach (float side in new[] { -1f, 1f })
        {
            // Bare feet under the long dress.
            CharacterRound(side * .1f, .04f, .05f, .12f, .06f, .18f, Tile.Sand, true);
            // Pink puffed sleeves and bare arms.
            CharacterRound(side * .24f, 1.08f, 0, .14f, .12f, .14f, Tile.WoolPink, true);
            B(side * .26f, .88f, 0, .08f, .3f, .1f, Tile.Sand, true);
        }
        // A wide purple skirt, a laced bodice and a pink collar.
        CharacterRound(0, .34f, 0, .5f, .6f, .44f, Tile.WoolPurple);
        B(0, .9f, 0, .32f, .36f, .24f, Tile.WoolPurple);
        B(0, .9f, .125f, .08f, .3f, .02f, Tile.WoolPink);
        // Head, and the golden hair: a cap of hair on top and the long braid that runs down one
        // side of the back to the floor.
        CharacterRound(0, 1.3f, 0, .3f, .3f, .28f, Tile.Sand);
        CharacterEyes(.06f, 1.32f, .14f, Tile.WoolGreen);
        B(0, 1.21f, .14f, .06f, .02f, .02f, Tile.WoolPink);
        CharacterRound(0, 1.44f, -.02f, .36f, .16f, .32f, Tile.Gold);
        for (int i = 0; i < 6; i++)
            CharacterRound(.16f + (i & 1) * .02f, 1.22f - i * .22f, -.12f, .12f, .22f, .12f, Tile.Gold);
        Add("Rapunzel", [], Behavior.Walk);
    }
}
