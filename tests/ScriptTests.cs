/*
 * These xUnit tests drive the two dreads scripts on a freshly reset world. Each key release or
 * control press gets a frame of its own. The tests then read back the notifications, the subtitle,
 * the single helper ped and the component variations. The base class keeps the script under test;
 * each test class's constructor sets it through Start. The checks cover menu text, helpers spawned
 * and attached to the player, hair components set and restored, and respawns on a jump.
 */
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Xunit;
using Control = GTA.Control;

// The stand-in's world is static, like the real API's, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives a script the way the game's script host does, on a fresh world.
public abstract class HostTests
{
    /// <summary>
    /// This script gets every key release and frame that the helpers send; Start sets it.
    /// </summary>
    protected Script script;

    /// <summary>
    /// xUnit builds a new class instance for each test, so the constructor's Start gives every test
    /// an empty world. A test that calls Start again replaces both the world and the script.
    /// </summary>
    protected void Start(Script newScript, string playerModel = "player_one")
    {
        World.Reset(playerModel);
        script = newScript;
    }

    protected Ped Player
    {
        get { return Game.Player.Character; }
    }

    // Releases the keys, one frame each.
    protected void Release(params Keys[] keys)
    {
        // Release(F5, Right) runs KeyUp F5, a tick, KeyUp Right, then a second tick, so each key
        // sees the state the previous key left.
        foreach (Keys key in keys)
        {
            ScriptHost.ReleaseKey(key, script);
            ScriptHost.RunFrame(script);
        }
    }

    protected void Press(Control control)
    {
        // The press is visible to IsControlJustPressed only during this one RunFrame, because
        // EndFrame clears it.
        Game.PressControl(control);
        ScriptHost.RunFrame(script);
    }

    // The one helper ped in the world, or null.
    protected Ped Helper()
    {
        // SingleOrDefault throws when two non-player peds exist, so every call also checks that at
        // most one helper is present.
        return World.Peds.SingleOrDefault(p => p != Player);
    }

    protected static int Drawable(Ped ped, int component)
    {
        // The native returns -1 for a ped that is no longer in the world.
        return Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, component);
    }

    protected static int Texture(Ped ped, int component)
    {
        return Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, component);
    }

    protected static void SetComponent(Ped ped, int component, int drawable, int texture)
    {
        // Only the component, drawable and texture arguments change the ped here.
        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ped, component, drawable, texture, 2);
    }

    // Drawable and texture of the helper's hair components 1, 3, 5 and 8.
    protected void AssertHair(int drawable, int texture)
    {
        // Each listed component is read fresh from the current helper, so a respawned helper must
        // carry the same look.
        foreach (int component in new[] { 1, 3, 5, 8 })
        {
            Assert.Equal(drawable, Drawable(Helper(), component));
            Assert.Equal(texture, Texture(Helper(), component));
        }
    }
}

public class MovingDreadsScriptTests : HostTests
{
    public MovingDreadsScriptTests()
    {
        Start(new MovingDreadsScript());
    }

    [Fact]
    public void F5OpensTheMenuAndBackOrF5ClosesIt()
    {
        Release(Keys.F5);
        // Single also checks that opening the menu adds exactly one notification.
        Assert.Equal("Moving Dreads (v0.3)~n~by ~r~Loc~w~smith", UI.Notifications.Single());
        Assert.StartsWith("~r~Hair :     ← OFF →", UI.Subtitle);

        Release(Keys.Back);
        Assert.Equal("", UI.Subtitle);

        // The first F5 reopens the menu and adds the second notification; the next F5 closes it
        // and adds none, so the count stays at 2.
        Release(Keys.F5, Keys.F5);
        Assert.Equal("", UI.Subtitle);
        Assert.Equal(2, UI.Notifications.Count);
    }

    [Theory]
    [InlineData("player_one", 2)]
    [InlineData("mp_f_freemode_01", 8)]
    public void HairRowSwitchesTheHelperOnAndOff(string playerModel, int hair)
    {
        Start(new MovingDreadsScript(), playerModel);
        // Drawable 4 on component 2 is the player's own hair, which the test expects back after
        // Left.
        SetComponent(Player, 2, 4, 0);

        Release(Keys.F5, Keys.Right);
        Assert.Equal("cs_sese_1", Helper().Model);
        Assert.Equal(Player.Handle, Helper().AttachedTo);
        Assert.Equal(0x796E, Helper().AttachedBone);
        // The hair drawable depends on the player's model: 2 for player_one and 8 for
        // mp_f_freemode_01.
        Assert.Equal(hair, Drawable(Player, 2));
        Assert.StartsWith("~r~Hair :     ← ON →", UI.Subtitle);

        Release(Keys.Left);
        Assert.Null(Helper());
        Assert.Equal(4, Drawable(Player, 2));
    }

    [Fact]
    public void HairRowWithTheModelMissingSpawnsNoHelper()
    {
        // With the model's hash missing, IS_MODEL_IN_CDIMAGE returns false. The subtitle still
        // shows ON, yet neither the toggle nor a jump spawns a helper.
        World.MissingModels.Add("cs_sese_1");
        Release(Keys.F5, Keys.Right);
        Assert.Null(Helper());
        Assert.StartsWith("~r~Hair :     ← ON →", UI.Subtitle);

        Press(Control.Jump);
        Assert.Null(Helper());
    }

    [Fact]
    public void HairRowAfterACharacterSwitchDeletesTheOldHelper()
    {
        SetComponent(Player, 2, 4, 0);
        Release(Keys.F5, Keys.Right);
        Ped first = Player;
        Ped helper = Helper();

        // The old player ped stays in the world, so Helper() would now throw once a new helper
        // also exists.
        Game.SwitchCharacter(World.CreatePed("player_two", first.Position));
        Release(Keys.Left);
        Assert.False(helper.Exists());
        // The old character gets its own hair back even though it is no longer the player.
        Assert.Equal(4, Drawable(first, 2));

        Release(Keys.Right);
        // The helper is looked up by model because the old player is a second non-player ped.
        Assert.Equal(Player.Handle, World.Peds.Single(p => p.Model == "cs_sese_1").AttachedTo);
    }

    [Fact]
    public void RowsMoveOnlyWhileTheHairIsOnAndWrap()
    {
        // Down with the hair off stays on the hair row, so Right switches the hair on.
        Release(Keys.F5, Keys.Down, Keys.Right);
        Assert.Equal("cs_sese_1", Helper().Model);

        // With the hair on, the rows cycle Hair, Type, Color, Hat. Three more Downs wrap back to
        // Hair, and Up from Hair goes to Hat.
        Release(Keys.Down);
        Assert.Contains("~r~Type :", UI.Subtitle);
        Release(Keys.Down, Keys.Down, Keys.Down);
        Assert.StartsWith("~r~Hair", UI.Subtitle);
        Release(Keys.Up);
        Assert.Contains("~r~Hat :", UI.Subtitle);
        Release(Keys.Up);
        Assert.Contains("~r~Color :", UI.Subtitle);
    }

    [Fact]
    public void TypeRowRespawnsTheHelperWithTheNextModel()
    {
        Release(Keys.F5, Keys.Right, Keys.Down);
        Ped dreads = Helper();

        // Changing the type deletes the helper and spawns the next model. Left twice from
        // cs_sese_2 passes cs_sese_1 and wraps to cs_sese_3.
        Release(Keys.Right);
        Assert.False(dreads.Exists());
        Assert.Equal("cs_sese_2", Helper().Model);
        Assert.Equal(13, Drawable(Player, 2));
        Assert.Contains("← Twists →", UI.Subtitle);

        Release(Keys.Left, Keys.Left);
        Assert.Equal("cs_sese_3", Helper().Model);
        Assert.Equal(11, Drawable(Player, 2));
        Assert.Contains("← Braids →", UI.Subtitle);
    }

    [Fact]
    public void ColorRowSetsTheHairTextureAndWraps()
    {
        Release(Keys.F5, Keys.Right, Keys.Down, Keys.Down);
        Ped helper = Helper();

        Release(Keys.Right);
        // A color change keeps the same helper ped and only changes its texture.
        Assert.Same(helper, Helper());
        AssertHair(0, 1);
        Assert.Contains("← Brown →", UI.Subtitle);

        // Two Lefts from Brown (texture 1) pass texture 0 and wrap to Blonde (texture 2).
        Release(Keys.Left, Keys.Left);
        AssertHair(0, 2);
        Assert.Contains("← Blonde →", UI.Subtitle);
    }

    [Fact]
    public void HatRowNeedsAHatAndRevertsWhenItComesOff()
    {
        // This opens the menu, turns the hair on, steps down to Color, picks Brown, then moves
        // down to the Hat row.
        Release(Keys.F5, Keys.Right, Keys.Down, Keys.Down, Keys.Right, Keys.Down);

        // With no prop worn, the toggle only notifies; the row stays OFF and the hair is
        // unchanged.
        Release(Keys.Right);
        Assert.Equal("~r~You're not wearing a hat!", UI.Notifications.Last());
        Assert.Contains("← OFF →", UI.Subtitle);
        AssertHair(0, 1);

        Player.PropIndex = 0;
        Release(Keys.Right);
        Assert.Contains("← ON →", UI.Subtitle);
        AssertHair(1, 1);

        // A respawned helper keeps the hat look.
        Press(Control.Jump);
        AssertHair(1, 1);

        int shown = UI.Notifications.Count;
        Player.PropIndex = -1;
        // A frame with no input is enough for the removed hat to be noticed. It adds exactly one
        // notification and drops the drawable back to 0.
        ScriptHost.RunFrame(script);
        AssertHair(0, 1);
        Assert.Equal(shown + 1, UI.Notifications.Count);
        Assert.Equal("~r~You're not wearing a hat!", UI.Notifications.Last());
        Assert.Contains("← OFF →", UI.Subtitle);

        // The next toggle shows the hat look it applies.
        Player.PropIndex = 0;
        Release(Keys.Right);
        Assert.Contains("← ON →", UI.Subtitle);
        AssertHair(1, 1);
    }

    [Fact]
    public void JumpRespawnsTheHelperOnceIn1point5Seconds()
    {
        Release(Keys.F5, Keys.Right);
        Ped first = Helper();

        Press(Control.Jump);
        Ped second = Helper();
        Assert.False(first.Exists());
        Assert.Equal(Player.Handle, second.AttachedTo);

        // The second jump follows at once, so no respawn happens and the same helper stays.
        Press(Control.Jump);
        Assert.Same(second, Helper());
    }

    [Fact]
    public void JumpWhileFallingOrAimingKeepsTheHelper()
    {
        Release(Keys.F5, Keys.Right);
        Ped helper = Helper();

        // Neither blocked jump respawns the helper, and neither holds back the jump after Aim is
        // released.
        Player.IsFalling = true;
        Press(Control.Jump);
        Assert.Same(helper, Helper());
        Player.IsFalling = false;

        Press(Control.Aim);
        Press(Control.Jump);
        Assert.Same(helper, Helper());

        // Aim is released in a frame of its own before the jump is pressed.
        Game.ReleaseControl(Control.Aim);
        ScriptHost.RunFrame(script);
        Press(Control.Jump);
        Assert.False(helper.Exists());
    }
}

public class MovingDreadsScriptFTests : HostTests
{
    public MovingDreadsScriptFTests()
    {
        Start(new MovingDreadsScriptF());
    }

    [Fact]
    public void F6OpensTheMenuAndTNeedsIt()
    {
        // T does nothing until F6 has opened the menu.
        Release(Keys.T);
        Assert.Null(Helper());

        Release(Keys.F6);
        Assert.Equal("Moving Dreads (v0.3) ~p~Franklin~n~~w~by ~r~Sample~w~Modder", UI.Notifications.Single());
        Assert.Contains("Dreads:           ~r~OFF", UI.Subtitle);

        Release(Keys.F6);
        Assert.Equal("", UI.Subtitle);
    }

    [Fact]
    public void TSwitchesTheDreadsOnAndOff()
    {
        SetComponent(Player, 2, 4, 0);
        // Texture 2 on component 0 should be reset to 0 while the dreads are on and restored after
        // they come off.
        SetComponent(Player, 0, 0, 2);

        Release(Keys.F6, Keys.T);
        Assert.Equal("cs_selritra_0", Helper().Model);
        Assert.Equal(Player.Handle, Helper().AttachedTo);
        Assert.Equal(31086, Helper().AttachedBone);
        Assert.Equal(3, Drawable(Player, 2));
        Assert.Equal(0, Texture(Player, 0));
        Assert.Contains("~g~ON", UI.Subtitle);

        Release(Keys.T);
        Assert.Null(Helper());
        Assert.Equal(4, Drawable(Player, 2));
        Assert.Equal(2, Texture(Player, 0));
    }

    [Fact]
    public void TWithTheModelMissingSpawnsNoDreads()
    {
        World.MissingModels.Add("cs_selritra_0");
        Release(Keys.F6, Keys.T);
        Assert.Null(Helper());

        Press(Control.Jump);
        Assert.Null(Helper());
    }

    [Fact]
    public void YTogglesBlondeOnlyWhileTheDreadsAreOn()
    {
        // Y while the dreads are off changes nothing, so the dreads spawn with texture 0.
        Release(Keys.F6, Keys.Y, Keys.T);
        AssertHair(0, 0);

        Release(Keys.Y);
        AssertHair(0, 1);
        Assert.Contains("BLONDE", UI.Subtitle);

        Release(Keys.Y);
        AssertHair(0, 0);
        Assert.Contains("BLACK", UI.Subtitle);
    }

    [Fact]
    public void JumpRespawnsTheDreadsKeepingBlondeOnceIn1point5Seconds()
    {
        Release(Keys.F6, Keys.T, Keys.Y);
        Ped first = Helper();

        // No respawn while the player is still in the air.
        Player.IsJumping = true;
        Press(Control.Jump);
        Assert.Same(first, Helper());
        Player.IsJumping = false;

        // Once the player is no longer jumping, the jump respawns the dreads, and the new helper
        // keeps the blonde texture 1.
        Press(Control.Jump);
        Ped second = Helper();
        Assert.False(first.Exists());
        AssertHair(0, 1);

        Press(Control.Jump);
        Assert.Same(second, Helper());
    }
}
