// Plain stand-in for ScriptHookVDotNet v2 and the game behind it, so that the two scripts build and
// run here. It holds only the members that the scripts call, over a small in-memory game world that
// the natives act on, and what a host needs to drive the scripts and read the world back. The real
// scripts are built against ScriptHookVDotNet2.dll and loaded by the game's script host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyUp;

        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        internal void RaiseKeyUp(Keys key)
        {
            KeyUp?.Invoke(this, new KeyEventArgs(key));
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    // Host side: what the game's script host does for the scripts it has loaded.
    public static class ScriptHost
    {
        public static void ReleaseKey(Keys key, params Script[] scripts)
        {
            foreach (Script script in scripts)
            {
                script.RaiseKeyUp(key);
            }
        }

        // One frame: every script ticks once, then the frame's control presses and releases end.
        public static void RunFrame(params Script[] scripts)
        {
            foreach (Script script in scripts)
            {
                script.RaiseTick();
            }

            Game.EndFrame();
        }
    }

    public class Entity
    {
        internal Entity(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
        // Handle of the entity and index of the bone this one is attached to; 0 and -1 when loose.
        public int AttachedTo { get; internal set; }
        public int AttachedBone { get; internal set; } = -1;

        public bool Exists()
        {
            return World.Find(Handle) == this;
        }

        public void Delete()
        {
            World.Remove(Handle);
        }
    }

    public class Ped : Entity
    {
        private readonly int[] drawables = new int[12];
        private readonly int[] textures = new int[12];

        internal Ped(int handle, string model) : base(handle)
        {
            Model = model;
        }

        public string Model { get; }
        // Prop in slot 0 (a hat), -1 when none is worn.
        public int PropIndex { get; set; } = -1;

        public bool IsJumping { get; set; }
        public bool IsClimbing { get; set; }
        public bool IsVaulting { get; set; }
        public bool IsInMeleeCombat { get; set; }
        public bool IsRagdoll { get; set; }
        public bool IsGettingUp { get; set; }
        public bool IsReloading { get; set; }
        public bool IsDead { get; set; }
        public bool IsFalling { get; set; }

        internal int Drawable(int component)
        {
            return drawables[component];
        }

        internal int Texture(int component)
        {
            return textures[component];
        }

        internal void SetComponent(int component, int drawable, int texture)
        {
            drawables[component] = drawable;
            textures[component] = texture;
        }
    }

    public class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; }
    }

    public enum Control
    {
        Aim,
        Jump
    }

    public static class Game
    {
        private static readonly HashSet<Control> pressed = new HashSet<Control>();
        private static readonly HashSet<Control> released = new HashSet<Control>();

        public static Player Player { get; internal set; }

        public static bool IsControlJustPressed(int inputGroup, Control control)
        {
            return pressed.Contains(control);
        }

        public static bool IsControlJustReleased(int inputGroup, Control control)
        {
            return released.Contains(control);
        }

        // Jenkins one-at-a-time hash of the lower-cased name.
        public static int GenerateHash(string input)
        {
            uint hash = 0;
            foreach (char c in input.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }

            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }

        // Host side: the player takes over another ped, as on a character switch.
        public static void SwitchCharacter(Ped character)
        {
            Player = new Player(character);
        }

        // Host side: a control pressed or released in the current frame.
        public static void PressControl(Control control)
        {
            pressed.Add(control);
        }

        public static void ReleaseControl(Control control)
        {
            released.Add(control);
        }

        internal static void EndFrame()
        {
            pressed.Clear();
            released.Clear();
        }
    }

    public static class UI
    {
        public static List<string> Notifications { get; } = new List<string>();
        public static string Subtitle { get; private set; } = "";

        public static void Notify(string message)
        {
            Notifications.Add(message);
        }

        public static void ShowSubtitle(string message)
        {
            Subtitle = message;
        }
    }

    public static class World
    {
        private static readonly Dictionary<int, Ped> peds = new Dictionary<int, Ped>();
        private static int nextHandle = 1;

        public static IEnumerable<Ped> Peds
        {
            get { return peds.Values; }
        }

        // Host side: models left out of the game files.
        public static HashSet<string> MissingModels { get; } = new HashSet<string>();

        public static Ped CreatePed(string model, Vector3 position)
        {
            Ped ped = new Ped(nextHandle++, model);
            ped.Position = position;
            peds.Add(ped.Handle, ped);
            return ped;
        }

        // Host side: a new world with only the player's ped in it, and a clear screen.
        public static void Reset(string playerModel)
        {
            peds.Clear();
            nextHandle = 1;
            MissingModels.Clear();
            Function.Unload();
            Game.EndFrame();
            UI.Notifications.Clear();
            UI.ShowSubtitle("");
            Game.Player = new Player(CreatePed(playerModel, new Vector3()));
        }

        internal static Ped Find(int handle)
        {
            Ped ped;
            return peds.TryGetValue(handle, out ped) ? ped : null;
        }

        internal static void Remove(int handle)
        {
            peds.Remove(handle);
        }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        private static readonly Random random = new Random();

        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        // A point at the given distance from this one, in a random direction on the ground.
        public Vector3 Around(float distance)
        {
            double angle = random.NextDouble() * 2 * System.Math.PI;
            return new Vector3(X + distance * (float)System.Math.Cos(angle), Y + distance * (float)System.Math.Sin(angle), Z);
        }
    }
}

namespace GTA.Native
{
    public enum Hash : ulong
    {
        ATTACH_ENTITY_TO_ENTITY,
        DISABLE_CONTROL_ACTION,
        GET_PED_BONE_INDEX,
        GET_PED_DRAWABLE_VARIATION,
        GET_PED_GROUP_INDEX,
        GET_PED_PROP_INDEX,
        GET_PED_TEXTURE_VARIATION,
        HAS_ANIM_DICT_LOADED,
        HAS_MODEL_LOADED,
        IS_MODEL_IN_CDIMAGE,
        IS_PED_MODEL,
        REQUEST_ANIM_DICT,
        REQUEST_MODEL,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS,
        SET_ENTITY_INVINCIBLE,
        SET_MODEL_AS_NO_LONGER_NEEDED,
        SET_PED_AS_GROUP_MEMBER,
        SET_PED_COMBAT_ATTRIBUTES,
        SET_PED_COMPONENT_VARIATION,
        SET_PED_CONFIG_FLAG,
        SET_PED_FLEE_ATTRIBUTES,
        TASK_PLAY_ANIM
    }

    public static class Function
    {
        private static readonly HashSet<int> loadedModels = new HashSet<int>();
        private static readonly HashSet<string> loadedAnimDicts = new HashSet<string>();

        public static void Call(Hash hash, params object[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
        }

        internal static void Unload()
        {
            loadedModels.Clear();
            loadedAnimDicts.Clear();
        }

        // The natives that change or read the world; any other hash changes nothing.
        private static object Invoke(Hash hash, object[] arguments)
        {
            // An entity passed to a native stands for its handle.
            object[] args = arguments.Select(a => a is Entity ? ((Entity)a).Handle : a).ToArray();
            Ped ped = args.Length > 0 && args[0] is int ? World.Find((int)args[0]) : null;

            switch (hash)
            {
                case Hash.SET_PED_COMPONENT_VARIATION:
                    ped?.SetComponent(Convert.ToInt32(args[1]), Convert.ToInt32(args[2]), Convert.ToInt32(args[3]));
                    return null;
                case Hash.GET_PED_DRAWABLE_VARIATION:
                    return ped == null ? -1 : ped.Drawable(Convert.ToInt32(args[1]));
                case Hash.GET_PED_TEXTURE_VARIATION:
                    return ped == null ? -1 : ped.Texture(Convert.ToInt32(args[1]));
                case Hash.GET_PED_PROP_INDEX:
                    return ped == null ? -1 : ped.PropIndex;
                case Hash.IS_PED_MODEL:
                    return ped != null && Game.GenerateHash(ped.Model) == Convert.ToInt32(args[1]);
                case Hash.GET_PED_BONE_INDEX:
                    // A ped's bone index is its bone id here.
                    return ped == null ? -1 : Convert.ToInt32(args[1]);
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                    Entity target = World.Find(Convert.ToInt32(args[1]));
                    if (ped != null && target != null)
                    {
                        ped.AttachedTo = target.Handle;
                        ped.AttachedBone = Convert.ToInt32(args[2]);
                    }

                    return null;
                case Hash.IS_MODEL_IN_CDIMAGE:
                    return !World.MissingModels.Any(m => Game.GenerateHash(m) == Convert.ToInt32(args[0]));
                case Hash.REQUEST_MODEL:
                    loadedModels.Add(Convert.ToInt32(args[0]));
                    return null;
                case Hash.HAS_MODEL_LOADED:
                    return loadedModels.Contains(Convert.ToInt32(args[0]));
                case Hash.SET_MODEL_AS_NO_LONGER_NEEDED:
                    loadedModels.Remove(Convert.ToInt32(args[0]));
                    return null;
                case Hash.REQUEST_ANIM_DICT:
                    loadedAnimDicts.Add((string)args[0]);
                    return null;
                case Hash.HAS_ANIM_DICT_LOADED:
                    return loadedAnimDicts.Contains((string)args[0]);
                default:
                    return null;
            }
        }
    }
}
