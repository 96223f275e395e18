/*
 * Exposes the game's saved user options as typed properties over the key/value store inherited
 * from Telrerex.Engine.Components.Configuration. Each getter reads a named key with a default, and
 * many setters clamp, floor or trim the value before writing it. The constructor loads the store
 * from a path and pushes the screen settings back through their own setters, so out-of-range
 * stored values are normalized. It then copies the key bindings into public Keys fields.
 * ChangeResolution later applies the stored screen settings to a GraphicsDeviceManager, and
 * binding fields reach the store only when SetKeyBinds runs.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Telrerex.Game.Core;

namespace Telrerex.Game.Core
{
    /// <summary>
    /// PersistentData
    /// Handles the config or user options
    /// </summary>
    public class ManagerConfig : Telrerex.Engine.Components.Configuration
    {
        #region Member Fields
        /// <summary>
        /// Device used by ChangeResolution; it is filled by the first call that passes a non-null
        /// manager, and every later call reuses it and ignores its argument.
        /// </summary>
        GraphicsDeviceManager graphics;
        /// <summary>
        /// 600x800, 700x800, 1280x720, 1920x1080, Fullscreen
        /// </summary>
        public int screenWidth { get { return this.GetInteger("screen_width", 800); } set { this.SetValue("screen_width", Math.Max(800, value)); } }
        /// <summary>
        /// The width and height setters only floor the value, at 800 and 600, with no upper bound,
        /// and the getters apply no bound at all; the constructor normalizes both by assigning each
        /// to itself.
        /// </summary>
        public int screenHeight { get { return this.GetInteger("screen_height", 600); } set { this.SetValue("screen_height", Math.Max(600, value)); } }
        public bool screenFull { get { return this.GetBoolean("screen_full", false); } set { this.SetValue("screen_full", value); } }
        public bool screenVsync { get { return this.GetBoolean("screen_vsync", false); } set { this.SetValue("screen_vsync", value); } }
        public int screenSampling
        {
            // Reading has a side effect: the stored index is clamped to 0..2 and samplerState is
            // set to match, 0 to LinearClamp, 1 to PointClamp and 2 to AnisotropicClamp; a stored
            // 5 reads as 2 and selects AnisotropicClamp.
            get
            {
                int sampling = (int)MathHelper.Clamp(this.GetInteger("screen_sampling", 0), 0, 2);
                switch (sampling)
                {
                    case 0: samplerState = SamplerState.LinearClamp; break;
                    case 1: samplerState = SamplerState.PointClamp; break;
                    case 2: samplerState = SamplerState.AnisotropicClamp; break;
                }
                return sampling;
            }
            set
            {
                this.SetValue("screen_sampling", MathHelper.Clamp(value, 0, 2));
                // The read is kept only for the getter's side effect, so samplerState follows the
                // value just written; without it samplerState would stay stale until the next
                // read.
                int sampling = this.screenSampling;
            }
        }
        
        /// <summary>
        /// Clamped to 0..2 on both read and write, with 1 as the default.
        /// </summary>
        public int screenMousetrap { get { return (int)MathHelper.Clamp(this.GetInteger("screen_mousetrap", 1), 0, 2); } set { this.SetValue("screen_mousetrap", MathHelper.Clamp(value, 0, 2)); } }
        /// <summary>
        /// 0 = Left Top Corner, 1 Right Top Corner, 2 Left Bottom Corner, 3 Right Bottom Corner
        /// </summary>
        public CornerWindowPosition chatWindowPosition { get { return (CornerWindowPosition)(byte)MathHelper.Clamp(this.GetByte("chat_pos", 2), 0, 3); } set { this.SetValue("chat_pos", MathHelper.Clamp((byte)value, 0, 3)); } }
        /// <summary>
        /// In seconds
        /// </summary>
        public int chatWindowTimeout { get { return this.GetInteger("chat_timeout", 10); } set { this.SetValue("chat_timeout", MathHelper.Clamp(value, 1, 60)); } }
        /// <summary>
        /// FPS, Normalize network call & world updates
        /// </summary>
        public bool clientFixedStep { get { return this.GetBoolean("cl_fstep", false); } set { this.SetValue("cl_fstep", value); } }
        /// <summary>
        /// In Milliseconds
        /// </summary>
        public float clientInterp { get { return this.GetFloat("cl_interp", 30f); } set { this.SetValue("cl_interp", MathHelper.Clamp(value, 0, 1000f)); } }
        /// <summary>
        /// Starts as LinearClamp and changes only when the screenSampling getter runs, which both
        /// the constructor and the screenSampling setter trigger.
        /// </summary>
        public Microsoft.Xna.Framework.Graphics.SamplerState samplerState = SamplerState.LinearClamp;

        /// <summary>
        /// The initializers serve as default bindings, because GetKeyBinds passes each field's
        /// current value as the fallback for its key.
        /// </summary>
        public Keys KEY_WALK_UP = Keys.W;
        public Keys KEY_WALK_DOWN = Keys.S;
        public Keys KEY_WALK_LEFT = Keys.A;
        public Keys KEY_WALK_RIGHT = Keys.D;
        public Keys KEY_SPRINT = Keys.LeftShift;
        public Keys KEY_SKILL = Keys.E;
        /// <summary>
        /// With no initializer this starts as the default Keys value, Keys.None, and stays unbound
        /// unless key_melee is present in the store.
        /// </summary>
        public Keys KEY_MELEE;
        public Keys KEY_GRENADE = Keys.G;
        public Keys KEY_OVERLAY = Keys.X;
        public Keys KEY_FLASHLIGHT = Keys.F;
        public Keys KEY_WEAPON_RELOAD = Keys.R;
        public Keys KEY_WEAPON_SWITCH = Keys.Q;
        public Keys KEY_CHAT_TOGGLE = Keys.J;
        public Keys KEY_CHAT_TO_ALL = Keys.K;
        public Keys KEY_CHAT_TO_TEAM = Keys.L;
        public Keys KEY_VOIP = Keys.LeftControl;
        public Keys KEY_SCOREBOARD = Keys.Tab;
        public Keys KEY_MINIMAP = Keys.V;
        
        public Keys KEY_CONSOLE = Keys.F1;
        
        public Keys KEY_SPECTATOR_ZOOM_IN = Keys.OemPlus;
        public Keys KEY_SPECTATOR_ZOOM_OUT = Keys.OemMinus;
        public Keys KEY_SPECTATOR_ZOOM_NORMAL = Keys.Z;
        public Keys KEY_SPECTATOR_HIDE = Keys.Space;

        /// <summary>
        /// Neither GetKeyBinds nor SetKeyBinds handles this field, so it stays Escape whatever the
        /// store holds.
        /// </summary>
        public Keys KEY_MENU = Keys.Escape;

        /// <summary>
        /// By default this shares Space with KEY_SPECTATOR_HIDE, just as KEY_OPTION_CANCEL shares
        /// Escape with KEY_MENU.
        /// </summary>
        public Keys KEY_SPAWN = Keys.Space;

        public Keys KEY_OPTION_UP = Keys.Up;
        public Keys KEY_OPTION_DOWN = Keys.Down;
        public Keys KEY_OPTION_LEFT = Keys.Left;
        public Keys KEY_OPTION_RIGHT = Keys.Right;
        public Keys KEY_OPTION_CONFIRM = Keys.Enter;
        public Keys KEY_OPTION_CANCEL = Keys.Escape;
        #endregion

        #region Constructor
        /// <summary>
        /// The order matters: Initialize loads the store first, the self-assignments then rewrite
        /// screen values through their setters, and GetKeyBinds reads bindings last, because each
        /// step uses what the one before it prepared.
        /// </summary>
        public ManagerConfig(string path)
        {
            // The pattern matches lines of the form name = value, where the name is built from
            // A-Z, 0-9 and underscore and spaces or tabs may surround the equals sign; the format
            // writes lines of the same shape.
            this.Initialize(path, true, "([A-Z0-9_]*)[ \t]*=[ \t]*(.+)", "{0} = {1}");
            // Each self-assignment passes the stored value through its setter; for example, a
            // stored screen_width of 640 reads as 640 and is written back as 800.
            screenWidth = screenWidth;
            screenHeight = screenHeight;
            screenFull = screenFull;
            screenVsync = screenVsync;
            // Besides clamping, this runs the getter that sets samplerState, so the field matches
            // the stored sampling from construction on.
            screenSampling = screenSampling;
            GetKeyBinds();
        }
        #endregion

        #region Member Methods
        /// <summary>
        /// Returns false when no device is known yet, and also when the stored size is missing from
        /// the default adapter's supported modes; in that case it stores and applies 800x600
        /// windowed, leaving vsync as stored. For example, an unsupported 1366x768 applies 800x600
        /// and returns false, while a supported 1920x1080 is applied as is and returns true.
        /// </summary>
        public bool ChangeResolution(GraphicsDeviceManager graphics = null)
        {
            if (this.graphics == null && graphics == null) { return false; }
            if (this.graphics == null) { this.graphics = graphics; }
            foreach (DisplayMode mode in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
            {
                // A match needs exact width and height; full-screen and vsync are applied along
                // with the size but play no part in the match.
                if (mode.Width == screenWidth && mode.Height == screenHeight)
                {
                    this.graphics.PreferredBackBufferWidth = screenWidth;
                    this.graphics.PreferredBackBufferHeight = screenHeight;
                    this.graphics.SynchronizeWithVerticalRetrace = screenVsync;
                    this.graphics.IsFullScreen = screenFull;
                    // ApplyChanges makes the preferred sizes and flags take effect on the device.
                    this.graphics.ApplyChanges();
                    return true;
                }
            }
            // The fallback goes into the store as well, so the options now read 800x600 windowed.
            ChangeResolutionValues(800, 600, false);
            this.graphics.PreferredBackBufferWidth = screenWidth;
            this.graphics.PreferredBackBufferHeight = screenHeight;
            this.graphics.SynchronizeWithVerticalRetrace = screenVsync;
            this.graphics.IsFullScreen = screenFull;
            this.graphics.ApplyChanges();
            return false;
        }
        /// <summary>
        /// Only writes the store through the setters, so the floors still apply (a width of 640
        /// becomes 800); nothing reaches the device until ChangeResolution is called.
        /// </summary>
        public void ChangeResolutionValues(int width = 1280, int height = 720, bool full = false)
        {
            screenWidth = width;
            screenHeight = height;
            screenFull = full;
        }

        /// <summary>
        /// Byte values 0..3 match the clamp chatWindowPosition applies to chat_pos, whose default
        /// of 2 is BottomLeft.
        /// </summary>
        public enum CornerWindowPosition : byte { TopLeft = 0, TopRight, BottomLeft, BottomRight, }

        public enum ServerSort : byte { None = 0, Name, Map, Slots, Ping, }

        public enum YesNo : byte { Ignore = 0, Yes, No, }

        /// <summary>
        /// Must run after Initialize, since each key is read from the loaded store with the field's
        /// current value as fallback.
        /// </summary>
        public void GetKeyBinds()
        {
            this.KEY_WALK_UP = this.GetKey("key_walk_up", KEY_WALK_UP);
            this.KEY_WALK_DOWN = this.GetKey("key_walk_down", KEY_WALK_DOWN);
            this.KEY_WALK_LEFT = this.GetKey("key_walk_left", KEY_WALK_LEFT);
            this.KEY_WALK_RIGHT = this.GetKey("key_walk_right", KEY_WALK_RIGHT);
            this.KEY_SPRINT = this.GetKey("key_sprint", KEY_SPRINT);
            this.KEY_SKILL = this.GetKey("key_skill", KEY_SKILL);
            this.KEY_MELEE = this.GetKey("key_melee", KEY_MELEE);
            this.KEY_OVERLAY = this.GetKey("key_overlay", KEY_OVERLAY);
            this.KEY_GRENADE = this.GetKey("key_grenade", KEY_GRENADE);
            this.KEY_FLASHLIGHT = this.GetKey("key_flashlight", KEY_FLASHLIGHT);
            this.KEY_WEAPON_RELOAD = this.GetKey("key_weapon_reload", KEY_WEAPON_RELOAD);
            this.KEY_WEAPON_SWITCH = this.GetKey("key_weapon_switch", KEY_WEAPON_SWITCH);
            this.KEY_CHAT_TOGGLE = this.GetKey("key_chat_toggle", KEY_CHAT_TOGGLE);
            this.KEY_CHAT_TO_ALL = this.GetKey("key_chat_all", KEY_CHAT_TO_ALL);
            this.KEY_CHAT_TO_TEAM = this.GetKey("key_chat_team", KEY_CHAT_TO_TEAM);
            this.KEY_VOIP = this.GetKey("key_voip", KEY_VOIP);
            this.KEY_SCOREBOARD = this.GetKey("key_scoreboard", KEY_SCOREBOARD);
            this.KEY_MINIMAP = this.GetKey("key_minimap", KEY_MINIMAP);
            this.KEY_CONSOLE = this.GetKey("key_console", KEY_CONSOLE);

            this.KEY_SPECTATOR_ZOOM_IN = this.GetKey("key_spectator_zoom_in", KEY_SPECTATOR_ZOOM_IN);
            this.KEY_SPECTATOR_ZOOM_OUT = this.GetKey("key_spectator_zoom_out", KEY_SPECTATOR_ZOOM_OUT);
            this.KEY_SPECTATOR_ZOOM_NORMAL = this.GetKey("key_spectator_zoom_normal", KEY_SPECTATOR_ZOOM_NORMAL);
            this.KEY_SPECTATOR_HIDE = this.GetKey("key_spectator_hide", KEY_SPECTATOR_HIDE);
            this.KEY_SPAWN = this.GetKey("key_spawn", KEY_SPAWN);

            this.KEY_OPTION_UP = this.GetKey("key_option_up", KEY_OPTION_UP);
            this.KEY_OPTION_DOWN = this.GetKey("key_option_down", KEY_OPTION_DOWN);
            this.KEY_OPTION_LEFT = this.GetKey("key_option_left", KEY_OPTION_LEFT);
            this.KEY_OPTION_RIGHT = this.GetKey("key_option_right", KEY_OPTION_RIGHT);
            this.KEY_OPTION_CONFIRM = this.GetKey("key_option_confirm", KEY_OPTION_CONFIRM);
            this.KEY_OPTION_CANCEL = this.GetKey("key_option_cancel", KEY_OPTION_CANCEL);
        }
        /// <summary>
        /// Writes every binding field except KEY_MENU into the store, under the same key names
        /// GetKeyBinds reads; call it after editing bindings, because the fields alone are not
        /// stored.
        /// </summary>
        public void SetKeyBinds()
        {
            this.SetValue("key_walk_up", KEY_WALK_UP);
            this.SetValue("key_walk_down", KEY_WALK_DOWN);
            this.SetValue("key_walk_left", KEY_WALK_LEFT);
            this.SetValue("key_walk_right", KEY_WALK_RIGHT);
            this.SetValue("key_sprint", KEY_SPRINT);
            this.SetValue("key_skill", KEY_SKILL);
            this.SetValue("key_skill", KEY_SKILL);
            this.SetValue("key_melee", KEY_MELEE);
            this.SetValue("key_overlay", KEY_OVERLAY);
            this.SetValue("key_grenade", KEY_GRENADE);
            this.SetValue("key_flashlight", KEY_FLASHLIGHT);
            this.SetValue("key_weapon_reload", KEY_WEAPON_RELOAD);
            this.SetValue("key_weapon_switch", KEY_WEAPON_SWITCH);
            this.SetValue("key_chat_toggle", KEY_CHAT_TOGGLE);
            this.SetValue("key_chat_all", KEY_CHAT_TO_ALL);
            this.SetValue("key_chat_team", KEY_CHAT_TO_TEAM);
            this.SetValue("key_voip", KEY_VOIP);
            this.SetValue("key_scoreboard", KEY_SCOREBOARD);
            this.SetValue("key_minimap", KEY_MINIMAP);
            this.SetValue("key_console", KEY_CONSOLE);

            this.SetValue("key_spectator_zoom_in", KEY_SPECTATOR_ZOOM_IN);
            this.SetValue("key_spectator_zoom_out", KEY_SPECTATOR_ZOOM_OUT);
            this.SetValue("key_spectator_zoom_normal", KEY_SPECTATOR_ZOOM_NORMAL);
            this.SetValue("key_spectator_hide", KEY_SPECTATOR_HIDE);

            this.SetValue("key_spawn", KEY_SPAWN);

            this.SetValue("key_option_up", KEY_OPTION_UP);
            this.SetValue("key_option_down", KEY_OPTION_DOWN);
            this.SetValue("key_option_left", KEY_OPTION_LEFT);
            this.SetValue("key_option_right", KEY_OPTION_RIGHT);
            this.SetValue("key_option_confirm", KEY_OPTION_CONFIRM);
            this.SetValue("key_option_cancel", KEY_OPTION_CANCEL);
        }
        #endregion

        #region audio
        /// <summary>
        /// Each volume defaults to 100 and is clamped to 0..100 on read and write; the getter
        /// clamps as a float and casts back to short, so a stored 250 reads as 100 and a stored -5
        /// as 0.
        /// </summary>
        public short clientVolumeEffects { get { return (short)MathHelper.Clamp(this.GetShort("cl_volume_effects", 100), 0f, 100f); } set { this.SetValue("cl_volume_effects", MathHelper.Clamp(value, 0, 100)); } }
        public short clientVolumeMusic { get { return (short)MathHelper.Clamp(this.GetShort("cl_volume_music", 100), 0f, 100f); } set {this.SetValue("cl_volume_music", MathHelper.Clamp(value, 0, 100)); } }
        public short clientVolumeVoip { get { return (short)MathHelper.Clamp(this.GetShort("cl_volume_voip", 100), 0f, 100f); } set { this.SetValue("cl_volume_voip", MathHelper.Clamp(value, 0, 100)); } }
        public short clientVolumeMicrophone { get { return (short)MathHelper.Clamp(this.GetShort("cl_volume_microphone", 100), 0f, 100f); } set { this.SetValue("cl_volume_microphone", MathHelper.Clamp(value, 0, 100)); } }
        #endregion

        #region multiplayer
        public string mpPlayerName
        {
            get { return this.GetValue("nick", "Unknown", true); }
            // The name is trimmed, and a blank or whitespace-only name is stored as Unknown; value
            // must not be null, since Trim is called on it.
            set
            {
                string name = value.Trim();
                this.SetValue("nick", name.Length > 0 ? name : "Unknown");
            }
        }
        /// <summary>
        /// Loadout indices default to 0 and are stored without checks, so any byte is accepted.
        /// </summary>
        public byte mpPlayerWeaponPrimary { get { return this.GetByte("default_weapon_primary", 0); } set { this.SetValue("default_weapon_primary", value); } }
        public byte mpPlayerWeaponSecondary { get { return this.GetByte("default_weapon_secondary", 0); } set { this.SetValue("default_weapon_secondary", value); } }
        public byte mpPlayerGrenade { get { return this.GetByte("default_grenade", 0); } set { this.SetValue("default_grenade", value); } }
        public byte mpPlayerSkill { get { return this.GetByte("default_skill", 0); } set { this.SetValue("default_skill", value); } }
        /// <summary>
        /// Clamped to 0..2 on read and write, one index per CrosshairType member, so an
        /// out-of-range stored value maps to the last member; for example, 7 reads as Dot.
        /// </summary>
        public CrosshairType mpCrosshairType { get { return (CrosshairType)(int)MathHelper.Clamp(this.GetByte("crosshair_type", 0), 0f, 2f); } set { this.SetValue("crosshair_type", MathHelper.Clamp((int)value, 0f, 2f)); } }
        /// <summary>
        /// Likewise clamped to 0..9 for the ten CrosshairColor members, so a stored 15 reads as
        /// DarkBlue.
        /// </summary>
        public CrosshairColor mpCrosshairColor { get { return (CrosshairColor)(int)MathHelper.Clamp(this.GetByte("crosshair_color", 0), 0f, 9f); } set { this.SetValue("crosshair_color", MathHelper.Clamp((int)value, 0f, 9f)); } }
        /// <summary>
        /// The display toggles default to true, except mpOverlayName, which defaults to false.
        /// </summary>
        public bool mpCrosshairTranslucent { get { return this.GetBoolean("crosshair_translucent", true); } set { this.SetValue("crosshair_translucent", value); } }
        public bool mpMinimapToggle { get { return this.GetBoolean("minimap_toggle", true); } set { this.SetValue("minimap_toggle", value); } }
        public bool mpOverlayToggle { get { return this.GetBoolean("overlay_toggle", true); } set { this.SetValue("overlay_toggle", value); } }
        public bool mpOverlayName { get { return this.GetBoolean("overlay_name", false); } set { this.SetValue("overlay_name", value); } }
        #endregion

        #region server
        public string serverIP
        {
            get { return this.GetValue("server_ip", "127.0.0.1", true); }
            set
            {
                string ip = value.Trim();
                this.SetValue("server_ip", ip.Length > 0 ? ip : "127.0.0.1");
            }
        }
        /// <summary>
        /// Trimmed like serverIP but given no fallback value.
        /// </summary>
        public string serverPass { get { return this.GetValue("server_pass", "", true); } set { this.SetValue("server_pass", value.Trim()); } }
        /// <summary>
        /// Clamped to 1000..65535 on write only, with a default of 27100; for example, 80 is stored
        /// as 1000.
        /// </summary>
        public int serverPort { get { return this.GetInteger("server_port", 27100); } set { this.SetValue("server_port", MathHelper.Clamp(value, 1000f, 65535f)); } }
        #endregion
    }
}
