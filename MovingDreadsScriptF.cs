/*
 * Spawns a second ped of model "cs_selritra_0", attaches it to the player character's head bone
 * and changes the player's own hair and face components while it is attached. F6 shows or hides a
 * menu, T spawns or removes the attached ped, and Y flips its texture between two values. OnTick
 * redraws the menu and, on some jump presses, deletes and respawns the attached ped, with the rate
 * limited by lastDeletionTime. The boolean fields are shared by both handlers: isScriptActivated
 * gates T, Y and the menu, isDreadsSpawned gates Y and the respawn, and isBlondeActivated is
 * reapplied on every spawn. SpawnPed and PlayAnimation stop the script with Script.Wait until the
 * model and the animation dictionary load.
 */
using GTA;
using GTA.Native;
using GTA.Math;
using System;
using System.Windows.Forms;

public class MovingDreadsScriptF : Script
{
    private Ped spawnedPed;
    private bool isPedSpawnedBool = false;
    /// <summary>
    /// Holds the player's component 2 drawable and component 0 texture, saved when T turns the ped
    /// on. A value of -1 means nothing was saved, and the restore is then skipped.
    /// </summary>
    private int originalHaircut = -1;
    private int originalFaceTexture = -1;
    private bool isScriptActivated = false;
    private bool isDreadsSpawned = false;
    private bool isBlondeActivated = false;
    private int lastSpawnedPedHandle = -1;
    /// <summary>
    /// Holds the handle of the character whose look was saved. The restore writes to this handle,
    /// not to whatever Game.Player.Character is at that moment.
    /// </summary>
    private int currentPlayerHandle = -1;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first call to CanDeletePed returns true.
    /// </summary>
    private DateTime lastDeletionTime = DateTime.MinValue;

    public MovingDreadsScriptF()
    {
        KeyUp += OnKeyUp;
        Tick += OnTick;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F6)
        {
            // F6 works in any state. Turning the menu off only blanks the subtitle and leaves a
            // spawned ped in place.
            isScriptActivated = !isScriptActivated;

            if (isScriptActivated == true)
            {
                UI.Notify("Moving Dreads (v0.3) ~p~Franklin~n~~w~by ~r~Sample~w~Modder");
            }
            else if (isScriptActivated == false)
            {
                UI.ShowSubtitle("");
            }
        }

        if (e.KeyCode == Keys.T && isScriptActivated == true)
        {
            isDreadsSpawned = !isDreadsSpawned;

            if (isDreadsSpawned == true)
            {
                // These values must be saved before SpawnPed runs, because SpawnPed overwrites the
                // player's components 2 and 0.
                originalHaircut = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, Game.Player.Character.Handle, 2);
                originalFaceTexture = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, Game.Player.Character.Handle, 0);
                SpawnPed("cs_selritra_0");
                isPedSpawnedBool = true;
                // Falls back to -1 when spawnedPed is null, for example when the model was not
                // found on the first spawn.
                lastSpawnedPedHandle = spawnedPed?.Handle ?? -1;
                currentPlayerHandle = Game.Player.Character.Handle;
            }
            else if (isDreadsSpawned == false)
            {
                // Deletes only the ped this script last spawned; the look goes back on the
                // character it was saved from, even after a character change.
                if (spawnedPed != null && spawnedPed.Exists() && lastSpawnedPedHandle == spawnedPed.Handle)
                {
                    spawnedPed.Delete();
                    isPedSpawnedBool = false;

                    if (originalHaircut != -1)
                    {
                        // The drawable is restored with texture 0. The next line forces component
                        // 0 back to drawable 0 with the saved texture.
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, currentPlayerHandle, 2, originalHaircut, 0, 2);
                        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, currentPlayerHandle, 0, 0, originalFaceTexture, 2);
                    }
                }
            }
        }

        // Y does nothing unless both the menu and the ped are on.
        if (e.KeyCode == Keys.Y && isScriptActivated == true && isDreadsSpawned == true)
        {
            ToggleHairColor();
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        // The menu is redrawn on every tick. When several blocks match, the last one written wins,
        // and in the ON state the shown colour always follows isBlondeActivated.
        if (isScriptActivated == true)
        {
            if (isDreadsSpawned == true && isBlondeActivated == true)
            {
                UI.ShowSubtitle("~p~T  ~w~Dreads:             ~g~ON ~n~ ~p~Y  ~w~Color:        ~y~BLONDE ~n~ ~n~ ~p~F6  ~w~Close menu");
            }

            if (isDreadsSpawned == true && isBlondeActivated == true)
            {
                UI.ShowSubtitle("~p~T  ~w~Dreads:             ~g~ON ~n~ ~p~Y  ~w~Color:        ~y~BLONDE ~n~ ~n~ ~p~F6  ~w~Close menu");
            }

            if (isDreadsSpawned == true && isBlondeActivated == false)
            {
                UI.ShowSubtitle("~p~T  ~w~Dreads:             ~g~ON ~n~ ~p~Y  ~w~Color:          ~w~BLACK ~n~ ~n~ ~p~F6  ~w~Close menu");
            }

            if (isDreadsSpawned == true && isBlondeActivated == false)
            {
                UI.ShowSubtitle("~p~T  ~w~Dreads:             ~g~ON ~n~ ~p~Y  ~w~Color:          ~w~BLACK ~n~ ~n~ ~p~F6  ~w~Close menu");
            }

            if (isDreadsSpawned == false)
            {
                // The OFF menu always shows BLACK, whatever isBlondeActivated holds.
                UI.ShowSubtitle("~p~T  ~w~Dreads:           ~r~OFF ~n~ ~t~Y  Color:          BLACK ~n~ ~n~ ~p~F6  ~w~Close menu");
            }
        }

        // This check runs even while the menu is off.
        if (Game.IsControlJustPressed(0, GTA.Control.Jump))
        {
            // A 10 ms pause comes before the movement flags are read.
            Script.Wait(10);

            // Returns if the character is jumping, climbing, vaulting or in melee combat. A
            // respawn therefore needs a jump press that has not yet turned into any of those
            // states.
            if (!(Game.Player.Character.IsJumping == false && Game.Player.Character.IsClimbing == false && Game.Player.Character.IsVaulting == false) || Game.Player.Character.IsInMeleeCombat == true)
            {
                return;
            }


            // A respawn also needs at least 1.5 s since the last one.
            if (isDreadsSpawned == true && CanDeletePed() == true)
            {
                DeleteAndRespawnPed();
            }
        }
    }

    private bool CanDeletePed()
    {
        // For example, with the last deletion at t=10.0 s, a press at 11.2 s gives 1.2 and is
        // refused, while a press at 11.6 s gives 1.6 and is allowed.
        return (DateTime.UtcNow - lastDeletionTime).TotalSeconds >= 1.5;
    }

    private void DeleteAndRespawnPed()
    {
        if (isDreadsSpawned == true)
        {
            spawnedPed?.Delete();
            // The 1.5 s window counts from this point.
            lastDeletionTime = DateTime.UtcNow;

            Script.Wait(1);

            // SpawnPed also reapplies the player's components and the current blonde state.
            SpawnPed("cs_selritra_0");
            lastSpawnedPedHandle = spawnedPed?.Handle ?? -1;
        }
    }

    /// <summary>
    /// Does nothing when the model is not in the CD image, and spawnedPed then keeps its previous
    /// value. The load loop polls every 25 ms and has no timeout.
    /// </summary>
    private void SpawnPed(string modelName)
    {
        if (Function.Call<bool>(Hash.IS_MODEL_IN_CDIMAGE, Game.GenerateHash(modelName)) == true)
        {
            Function.Call(Hash.REQUEST_MODEL, Game.GenerateHash(modelName));

            while (Function.Call<bool>(Hash.HAS_MODEL_LOADED, Game.GenerateHash(modelName)) == false)
            {
                Script.Wait(25);
            }

            Vector3 playerPosition = Game.Player.Character.Position;
            float playerHeading = Game.Player.Character.Heading;
            // Around(5.0f) picks a point near the player. The attachment below then moves the ped
            // onto the head bone.
            spawnedPed = World.CreatePed(modelName, playerPosition.Around(5.0f));
            spawnedPed.Heading = playerHeading;

            // Releases the model once the ped exists. The ped itself stays in the world.
            Function.Call(Hash.SET_MODEL_AS_NO_LONGER_NEEDED, Game.GenerateHash(modelName));

            AttachPedToHeadBone(spawnedPed, Game.Player.Character);
            Function.Call(Hash.SET_ENTITY_INVINCIBLE, spawnedPed.Handle, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 253, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 208, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 43, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 122, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 188, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 294, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 101, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 102, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 103, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 104, true);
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
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 118, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 119, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 120, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 121, true);
            Function.Call(Hash.SET_PED_CONFIG_FLAG, spawnedPed.Handle, 123, true);

            // Blocks until the animation dictionary is loaded.
            PlayAnimation(spawnedPed, "huh@animation", "huh_clip");

            int franklinGroup = Function.Call<int>(Hash.GET_PED_GROUP_INDEX, Game.Player.Character);
            Function.Call(Hash.SET_PED_AS_GROUP_MEMBER, spawnedPed, franklinGroup);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, spawnedPed.Handle, 1);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, spawnedPed.Handle, 0, 0);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, spawnedPed.Handle, 17, 1);
            Function.Call((Hash)0x8EEDA153AD141BA4, spawnedPed.Handle, true);

            Ped player = Game.Player.Character;
            // Sets the player's component 2 to drawable 3 and component 0 to drawable 0, both with
            // texture 0. Respawns repeat this without saving again, so the values saved on the
            // first T press stay.
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player.Handle, 2, 3, 0, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, player.Handle, 0, 0, 0, 2);

            if (isBlondeActivated == true)
            {
                ToggleHairColor();
                isBlondeActivated = true;
            }
        }
    }

    private void AttachPedToHeadBone(Entity entityToAttach, Entity targetEntity)
    {
        // A result of -1 means the bone was not found. The ped is then left unattached at its
        // spawn point.
        int headBoneIndex = Function.Call<int>(Hash.GET_PED_BONE_INDEX, targetEntity.Handle, 31086);

        if (headBoneIndex != -1)
        {
            // The ped is attached with zero offset and a 90° rotation in the second rotation
            // argument.
            Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY, entityToAttach.Handle, targetEntity.Handle, headBoneIndex, 0f, 0f, 0f, 0f, 90f, 0f, false, false, false, true, 2, true);
        }
    }

    private void PlayAnimation(Entity entity, string animDict, string animName)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, animDict);

        // Wait(0) gives up one tick per check, and there is no timeout.
        while (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict) == false)
        {
            Script.Wait(0);
        }

        // A duration of -1 with flag 1 keeps the clip looping.
        Function.Call(Hash.TASK_PLAY_ANIM, entity.Handle, animDict, animName, 999.9f, -8.0f, -1, 1, 0f, false, false, false);
    }

    private void ToggleHairColor()
    {
        // With no existing ped, nothing happens and isBlondeActivated does not flip.
        if (spawnedPed != null && spawnedPed.Exists())
        {
            isBlondeActivated = !isBlondeActivated;

            // Reads the texture of component 1. The next lines turn any non-zero value into 0 and
            // 0 into 1, so a texture of 2 becomes 0 and then 1, alternating after that.
            int hairColor = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, spawnedPed.Handle, 1);

            // Get the current haircut
            int currentHaircut = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, spawnedPed.Handle, 1);

            // Determine which color to switch to
            int newHairColor = (hairColor != 0) ? 0 : 1; // Switch between 0 and 1

            // Ensure the haircut remains the same
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 1, currentHaircut, newHairColor, 2);
            // Components 3, 5 and 8 get component 1's drawable index, not their own, along with
            // the same new texture.
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 3, currentHaircut, newHairColor, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 5, currentHaircut, newHairColor, 2);
            Function.Call(Hash.SET_PED_COMPONENT_VARIATION, spawnedPed.Handle, 8, currentHaircut, newHairColor, 2);
        }
    }
}
