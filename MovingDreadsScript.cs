/*
 * Gives the player character a hairstyle carried by a second ped that follows the head, with an
 * in-game menu to choose its type, colour and hat look. F5 opens the menu, the arrow keys move it,
 * and OnTick redraws it as a subtitle every frame. Turning the hair on saves the player's own
 * haircut, spawns the helper ped from the chosen model, attaches it to a head bone and sets the
 * player's hair component to a value chosen per type and per model. A type change, or a jump that
 * passes the state checks and the 1.5 s throttle, deletes the helper and spawns a new one. Colour
 * and hat changes recolour or swap components on the current helper in place. All state lives in
 * the fields, shared by the key handler, the tick handler and the spawn helpers.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public class MovingDreadsScript : Script
{
    /// <summary>
    /// The helper ped attached to the player's head; replaced by each respawn and null until the
    /// first spawn that finds its model.
    /// </summary>
    private Ped spawnedPed = null;
    private bool isPedSpawnedBool = false;
    /// <summary>
    /// Player's component 2 drawable saved when the hair is turned on; -1 means nothing was saved
    /// and the restore is skipped.
    /// </summary>
    private int originalHaircut = -1;
    private bool isMenuOpened = false;
    /// <summary>
    /// Master switch: gates the hat check, jump respawns, Up/Down navigation and
    /// DeleteAndRespawnPed.
    /// </summary>
    private bool isDreadsOn = false;
    private bool isHatActivated = false;
    /// <summary>
    /// Handle of the helper last spawned; turning off deletes spawnedPed only when its handle still
    /// matches this.
    /// </summary>
    private int lastSpawnedPedHandle = -1;
    /// <summary>
    /// Character whose haircut was saved; the hat check runs only while this is still the player's
    /// character, and the restore goes to it.
    /// </summary>
    private int currentPlayerHandle = -1;
    /// <summary>
    /// Starts at MinValue so the first jump respawn always passes CanDeletePed.
    /// </summary>
    private DateTime lastDeletionTime = DateTime.MinValue;
    private bool isAiming = false;
    /// <summary>
    /// Player hair drawables for the current type, picked in SpawnPed by model; these defaults
    /// match type index 0.
    /// </summary>
    private int maleHair = 2;
    private int femaleHair = 8;

    /// <summary>
    /// Only its length is used; the subtitle text in OnTick spells out the same four rows.
    /// </summary>
    private string[] menuArray = { "hair", "type", "color", "hat" };
    private int menuIndex = 0;

    private string currentType = "cs_sese_1";
    private string[] typeArray = { "cs_sese_1", "cs_sese_2", "cs_sese_3" };
    private int typeIndex = 0;
    /// <summary>
    /// Index to wrap to when stepping left from 0 in typeArray.
    /// </summary>
    private int lastTypeIndex = 2;
    private string typeHUD = "Dreads";
    private string[] typeHUDArray = { "Dreads", "Twists", "Braids" };

    /// <summary>
    /// Passed as the texture variation when SetHairColor recolours the helper.
    /// </summary>
    private int currentColor = 0;
    private int[] colorArray = { 0, 1, 2 };
    private int colorIndex = 0;
    /// <summary>
    /// Index to wrap to when stepping left from 0 in colorArray.
    /// </summary>
    private int lastColorIndex = 2;
    private string colorHUD = "Black";
    private string[] colorHUDArray = { "Black", "Brown", "Blonde" };

    /// <summary>
    /// 0 or 1, indexing hatHUDArray for the menu text.
    /// </summary>
    private int hatIndex = 0;
    private string hatHUD = "OFF";
    private string[] hatHUDArray = { "OFF", "ON" };

    /// <summary>
    /// The Script base raises KeyUp on key release and Tick every frame.
    /// </summary>
    public MovingDreadsScript()
    {
        KeyUp += OnKeyUp;
        Tick += OnTick;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F5)
        {
            isMenuOpened = !isMenuOpened;
            if (isMenuOpened)
            {
                UI.Notify("Moving Dreads (v0.3)~n~by ~r~Loc~w~smith");
            }
            else
            {
                // OnTick stops redrawing once the menu is closed, so an empty subtitle is shown to
                // clear the old menu text.
                UI.ShowSubtitle("");
            }
        }

        if (isMenuOpened)
        {
            if (e.KeyCode == Keys.Back)
            {
                isMenuOpened = false;
                UI.ShowSubtitle("");
            }

            if (e.KeyCode == Keys.Right)
            {
                MenuRight();
            }

            if (e.KeyCode == Keys.Left)
            {
                MenuLeft();
            }

            // Up/Down work only while the hair is on, so with it off menuIndex stays on row 0,
            // where turning it off left it.
            if (isDreadsOn)
            {
                if (e.KeyCode == Keys.Down)
                {
                    MenuDown();
                }

                if (e.KeyCode == Keys.Up)
                {
                    MenuUp();
                }
            }
        }
    }

    /// <summary>
    /// Runs every frame: checks the hat, tracks aiming, respawns on a jump press, then draws the
    /// menu.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        if (isDreadsOn)
        {
            // The hat look only stays while the player really wears a prop in slot 0. Once it is
            // removed, ToggleHatMode reverts the helper and clears isHatActivated, so this check
            // stops firing, and the menu's hat row goes back to OFF.
            if (isHatActivated)
            {
                if (currentPlayerHandle == Game.Player.Character.Handle)
                {
                    // A prop index of -1 in slot 0 means the player wears nothing there.
                    if (Function.Call<int>(Hash.GET_PED_PROP_INDEX, Game.Player.Character, 0) != -1)
                    {
                        // Player has a hat equipped
                    }
                    else
                    {
                        // Player is not wearing a hat
                        ToggleHatMode();
                        hatIndex = 0;
                        hatHUD = hatHUDArray[hatIndex];
                        UI.Notify("~r~You're not wearing a hat!");
                    }
                }
            }

            // Aiming is tracked through press and release edges, so isAiming stays true while aim
            // is held.
            if (Game.IsControlJustPressed(0, GTA.Control.Aim))
            {
                isAiming = true;
            }

            if (Game.IsControlJustReleased(0, GTA.Control.Aim))
            {
                isAiming = false;
            }

            if (Game.IsControlJustPressed(0, GTA.Control.Jump))
            {
                // After a 10 ms wait, the helper is respawned only if the player is in none of the
                // listed states and is not aiming, and at most once per 1.5 s.
                Script.Wait(10);
                if (!Game.Player.Character.IsJumping && !Game.Player.Character.IsClimbing && !Game.Player.Character.IsVaulting && !Game.Player.Character.IsInMeleeCombat && !Game.Player.Character.IsRagdoll &&
                    !Game.Player.Character.IsGettingUp && !Game.Player.Character.IsReloading && !Game.Player.Character.IsDead && !Game.Player.Character.IsFalling && !isAiming)
                {
                    if (isDreadsOn)
                    {
                        if (CanDeletePed())
                        {
                            DeleteAndRespawnPed();
                        }
                    }
                }
            }
        }

        if (isMenuOpened)
        {
            // Disabling a control lasts one frame, so this call repeats every tick while the menu
            // is open.
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 2, 27, true);

            if (isDreadsOn)
            {
                // The selected row is drawn red with arrows; ~w~ switches back to white and ~n~
                // starts a new line.
                if (menuIndex == 0)
                {
                    UI.ShowSubtitle("~r~Hair :     ← ON →~n~~w~Type :       " + typeHUD + "~n~Color :       " + colorHUD + "~n~Hat :       " + hatHUD);
                }

                if (menuIndex == 1)
                {
                    UI.ShowSubtitle("Hair :     ON~n~~r~Type :       ← " + typeHUD + " →~n~~w~Color :       " + colorHUD + "~n~Hat :       " + hatHUD);
                }

                if (menuIndex == 2)
                {
                    UI.ShowSubtitle("Hair :     ON~n~Type :       " + typeHUD + "~n~~r~Color :       ← " + colorHUD + " →~n~~w~Hat :       " + hatHUD);
                }

                if (menuIndex == 3)
                {
                    UI.ShowSubtitle("Hair :     ON~n~Type :       " + typeHUD + "~n~Color :       " + colorHUD + "~n~~r~Hat :       ← " + hatHUD + " →");
                }
            }
            else
            {
                // With the hair off, only the Hair row is marked as selected and the other rows
                // use another colour code.
                UI.ShowSubtitle("~r~Hair :     ← OFF →~n~~t~Type :       " + typeHUD + "~n~Color :       " + colorHUD + "~n~~t~Hat :       " + hatHUD);
            }
        }
    }

    private void MenuDown()
    {
        // Wraps forward, e.g. row 3 to row 0.
        menuIndex = (menuIndex + 1) % menuArray.Length;
    }

    private void MenuUp()
    {
        if (menuIndex == 0)
        {
            // Wraps from the first row to the last; from rows 1 to 3 the next line gives 0 to 2.
            menuIndex = 3;
        }
        else
        {
            menuIndex = (menuIndex - 1) % menuArray.Length;
        }
    }

    /// <summary>
    /// Steps the selected row's value forward: row 0 toggles the hair, row 1 cycles the type and
    /// respawns, row 2 cycles the colour in place, row 3 flips the hat if one is worn.
    /// </summary>
    private void MenuRight()
    {
        if (menuIndex == 0)
        {
            TogglePedSpawn();
        }

        if (menuIndex == 1)
        {
            typeIndex = (typeIndex + 1) % typeArray.Length;
            currentType = typeArray[typeIndex];
            typeHUD = typeHUDArray[typeIndex];

            // Update maleHair and femaleHair based on type
            if (typeIndex == 0)
            {
                maleHair = 2;
                femaleHair = 8;
            }
            else if (typeIndex == 1)
            {
                maleHair = 13;
                femaleHair = 5;
            }
            else if (typeIndex == 2)
            {
                maleHair = 11;
                femaleHair = 13;
            }

            // The model is fixed when the ped is created, so a new type needs a new helper; this
            // also restarts the 1.5 s jump throttle.
            DeleteAndRespawnPed();
        }

        if (menuIndex == 2)
        {
            colorIndex = (colorIndex + 1) % colorArray.Length;
            currentColor = colorArray[colorIndex];
            colorHUD = colorHUDArray[colorIndex];
            SetHairColor();
        }

        if (menuIndex == 3)
        {
            // Without a prop in slot 0 the hat row does not change and hatIndex keeps its value.
            if (Function.Call<int>(Hash.GET_PED_PROP_INDEX, Game.Player.Character, 0) == -1)
            {
                UI.Notify("~r~You're not wearing a hat!");
            }
            else
            {
                hatIndex = (hatIndex + 1) % hatHUDArray.Length;
                hatHUD = hatHUDArray[hatIndex];
                ToggleHatMode();
            }
        }
    }

    /// <summary>
    /// Mirror of MenuRight, stepping backward with wraparound.
    /// </summary>
    private void MenuLeft()
    {
        if (menuIndex == 0)
        {
            TogglePedSpawn();
        }

        if (menuIndex == 1)
        {
            // From 0 the type wraps to 2 (Braids); from 2 it goes to 1.
            if (typeIndex == 0)
            {
                typeIndex = lastTypeIndex;
            }
            else
            {
                typeIndex = (typeIndex - 1) % typeArray.Length;
            }

            currentType = typeArray[typeIndex];
            typeHUD = typeHUDArray[typeIndex];

            // Update maleHair and femaleHair based on type
            if (typeIndex == 0)
            {
                maleHair = 2;
                femaleHair = 8;
            }
            else if (typeIndex == 1)
            {
                maleHair = 13;
                femaleHair = 5;
            }
            else if (typeIndex == 2)
            {
                maleHair = 11;
                femaleHair = 13;
            }

            DeleteAndRespawnPed();
        }

        if (menuIndex == 2)
        {
            if (colorIndex == 0)
            {
                colorIndex = lastColorIndex;
            }
            else
            {
                colorIndex = (colorIndex - 1) % colorArray.Length;
            }

            currentColor = colorArray[colorIndex];
            colorHUD = colorHUDArray[colorIndex];
            SetHairColor();
        }

        if (menuIndex == 3)
        {
            if (Function.Call<int>(Hash.GET_PED_PROP_INDEX, Game.Player.Character, 0) == -1)
            {
                UI.Notify("~r~You're not wearing a hat!");
            }
            else
            {
                // With two values, stepping left flips the hat just as stepping right does.
                if (hatIndex == 0)
                {
                    hatIndex = 1;
                }
                else
                {
                    hatIndex = (hatIndex - 1) % hatHUDArray.Length;
                }

                hatHUD = hatHUDArray[hatIndex];
                ToggleHatMode();
            }
        }
    }

    /// <summary>
    /// Flips the hair on or off; on saves the haircut, spawns and records handles, off deletes the
    /// helper and restores the haircut.
    /// </summary>
    private void TogglePedSpawn()
    {
        isDreadsOn = !isDreadsOn;

        if (isDreadsOn)
        {
            // Read before SpawnPed sets component 2, so it is still the player's own haircut.
            originalHaircut = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, Game.Player.Character.Handle, 2);
            SpawnPed();
            isPedSpawnedBool = true;
            // Stays -1 when SpawnPed found no model and spawnedPed is still null.
            lastSpawnedPedHandle = spawnedPed?.Handle ?? -1;
            currentPlayerHandle = Game.Player.Character.Handle;
        }
        else
        {
            // The helper is deleted and the hair restored only if the helper still exists and is
            // the one last spawned. The hair goes back on the character it was saved from, even
            // after a character change.
            if (spawnedPed != null && spawnedPed.Exists() && lastSpawnedPedHandle == spawnedPed.Handle)
            {
                spawnedPed.Delete();
                isPedSpawnedBool = false;

                if (originalHaircut != -1)
                {
                    // Restores with texture 0 and palette 2, the same palette used when the hair
                    // was set.
                    Function.Call(Hash.SET_PED_COMPONENT_VARIATION, currentPlayerHandle, 2, originalHaircut, 0, 2);
                }
            }
        }
    }

    /// <summary>
    /// True once 1.5 s have passed since the last deletion, e.g. a jump 1.2 s after it is ignored
    /// and one 1.6 s after it respawns.
    /// </summary>
    private bool CanDeletePed()
    {
        return (DateTime.UtcNow - lastDeletionTime).TotalSeconds >= 1.5;
    }

    /// <summary>
    /// No-op while the hair is off; otherwise the old helper is deleted and timestamped before the
    /// new one is spawned and its handle recorded.
    /// </summary>
    private void DeleteAndRespawnPed()
    {
        if (isDreadsOn)
        {
            spawnedPed?.Delete();
            lastDeletionTime = DateTime.UtcNow;
            Script.Wait(1);
            SpawnPed();
            lastSpawnedPedHandle = spawnedPed?.Handle ?? -1;
        }
    }

    /// <summary>
    /// Loads the model, creates the helper near the player with the player's heading, attaches it
    /// to the head, sets flags, animation and group, then sets the player's hair and reapplies hat
    /// state and colour.
    /// </summary>
    private void SpawnPed()
    {
        // Nothing is spawned if the model is not in the game files; spawnedPed then stays as it
        // was, null before the first spawn.
        if (Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, Game.GenerateHash(currentType)))
        {
            Function.Call(Hash.REQUEST_MODEL, Game.GenerateHash(currentType));
            // Waits 25 ms at a time, with no timeout, until the model has loaded.
            while (!Function.Call<bool>(Hash.HAS_MODEL_LOADED, Game.GenerateHash(currentType)))
                Script.Wait(25);

            Vector3 playerPos = Game.Player.Character.Position;
            float playerHeading = Game.Player.Character.Heading;
            spawnedPed = World.CreatePed(currentType, playerPos.Around(5f));
            spawnedPed.Heading = playerHeading;
            // The model is released once the ped exists; the created ped keeps it.
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, Game.GenerateHash(currentType));
            AttachPedToHeadBone(spawnedPed, Game.Player.Character);
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, spawnedPed.Handle, true);
            // Config flag ids are passed as they stand; 240 is the only one cleared.
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 9, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 240, false);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 253, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 208, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 43, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 122, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 188, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 294, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 101, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 102, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 103, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 105, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 106, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 107, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 108, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 109, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 110, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 111, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 112, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 113, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 114, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 115, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 116, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 117, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 119, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 120, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 121, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 123, true);
            PlayAnimation(spawnedPed, "huh@animation", "huh_clip");

            // The helper joins the player's group and ignores non-temporary events, with flee
            // attributes cleared.
            int playerGroup = Function.Call<int>(Hash.GET_PED_GROUP_INDEX, Game.Player.Character);
            Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, spawnedPed, playerGroup);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, spawnedPed.Handle, 1);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, spawnedPed.Handle, 0, 0);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, spawnedPed.Handle, 17, 1);
            Function.Call((Hash)0x8EEDA153AD141BA4, spawnedPed.Handle, true);
            Ped playerPed = Game.Player.Character;
            // Female hair value only for mp_f_freemode_01, e.g. with type 0 that model gets 8 and
            // any other gets 2.
            int hair = Function.Call<bool>(Hash.IS_PED_MODEL, playerPed.Handle, Game.GenerateHash("mp_f_freemode_01")) ? femaleHair : maleHair;
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, playerPed.Handle, 2, hair, 0, 2);

            // ToggleHatMode flips isHatActivated, so it is set back to true: a respawned helper
            // keeps the hat look that was on.
            if (isHatActivated)
            {
                ToggleHatMode();
                isHatActivated = true;
            }

            // Colour goes last so the new helper shows the current colour.
            SetHairColor();
        }
    }

    private void AttachPedToHeadBone(Entity entityToAttach, Entity targetEntity)
    {
        // Bone id is passed as it stands; when no index is found the helper is left unattached.
        int headBone = Function.Call<int>(Hash.GET_PED_BONE_INDEX, targetEntity.Handle, 0x796E);

        if (headBone != -1)
        {
            // Zero offset, rotated 90 degrees on the second rotation axis.
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, entityToAttach.Handle, targetEntity.Handle, headBone, 0f, 0f, 0f, 0f, 90f, 0f, false, false, false, true, 2, true);
        }
    }

    /// <summary>
    /// Loads the dictionary, yielding one frame at a time with no timeout, then starts the clip.
    /// </summary>
    private void PlayAnimation(Entity entity, string animDict, string animName)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
            Script.Wait(0);

        // Duration -1 with flag 1 loops the clip until it is stopped.
        Function.Call(Hash.TASK_PLAY_ANIM, entity.Handle, animDict, animName, 999.9f, -8f, -1, 1, 0.0f, false, false, false);
    }

    /// <summary>
    /// Reads the helper's component 8 drawable and reapplies it to components 1, 3, 5 and 8 with
    /// currentColor as the texture, e.g. Brown gives texture 1 on all four.
    /// </summary>
    private void SetHairColor()
    {
        if (spawnedPed != null && spawnedPed.Exists())
        {
            int drawableVariation = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, spawnedPed.Handle, 8);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 1, drawableVariation, currentColor, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 3, drawableVariation, currentColor, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 5, drawableVariation, currentColor, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 8, drawableVariation, currentColor, 2);
        }
    }

    /// <summary>
    /// Drawable 0 on component 8 switches all four components to 1, any other value switches them
    /// to 0, keeping the texture so the colour stays. Without a live helper nothing changes,
    /// isHatActivated included.
    /// </summary>
    private void ToggleHatMode()
    {
        if (spawnedPed != null && spawnedPed.Exists())
        {
            int drawableVariation = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, spawnedPed.Handle, 8);
            int textureVariation = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, spawnedPed.Handle, 8);
            int hatToggle;

            if (drawableVariation != 0)
                hatToggle = 0;
            else
                hatToggle = 1;

            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 1, hatToggle, textureVariation, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 3, hatToggle, textureVariation, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 5, hatToggle, textureVariation, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 8, hatToggle, textureVariation, 2);

            isHatActivated = !isHatActivated;
        }
    }
}
