/*
 * Player sprite driven either by local input or by a target position held in posnetwork. Update
 * turns it relative to the mouse, moves it with the walk keys and wall collision, toggles the
 * flashlight and advances the walk animation. Interpolate instead pulls the position toward
 * posnetwork. The different flag records whether the last Update changed position, rotation or
 * flashlight state. One frame counter sets the row of sprite, spriteFilled and spriteOverlay so
 * all three stay on the same animation row. Initialize must run before Update, Interpolate,
 * Deactivate or DrawOverlay, because it sets up the texture and the flashlight they use.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Krypton;
using Krypton.Common;
using Krypton.Lights;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;

namespace Telrerex.Game
{
    class Player : Telrerex.Engine.GamePlayer
    {
        public Color drawNameColor = Color.White;
        public Color drawOverlayColor = Color.White;

        public Vector2 posnetwork = Vector2.Zero;
        public Vector2 poslast = Vector2.Zero;

        public Light2D flashlight;

        public float lastMoved;
        public float lastHeartbeat;
        public bool controllable;
        public bool different;
        public bool voip;
        public bool drawOverlay;
        public bool drawOverlayBullet;
        public bool secondHeartbeat;
        public short ping;

        public Rectangle spriteFilled;
        public Rectangle spriteOverlay;

        public HashSet<Rectangle> walls = new HashSet<Rectangle>();

        public EntityCapture capture;
        public EntityReactor reactor;
        public EntityFlag flag;

        private Vector2 overlayOffset = Vector2.Zero;

        private byte animCurrentFrame;
        private float animTimeElapsed;
        private float animTimeLimit = Consts.PLAYER_ANIM_INTERVAL;

        public float voipTimeElapsed;
        public float voipTimeLimit;

        public float overlayTimeElapsed;
        public float overlayTimeLimit = Consts.PLAYER_OVERLAY_TIME;
	
	    /// <summary>
	    /// Size of the whole texture, not of one frame, which is size by size.
	    /// </summary>
	    public int width
	    {
	        get 
	        { 
		        return texture.Width;
	        }
	    }

        public int height
        {
            get
            {
                return texture.Height;
            }
        }

        public void Initialize(Texture2D texturePlayer, Texture2D textureLight)
        {
            this.texture = texturePlayer;
            // The origin sits at the frame's center, so rotation pivots around the middle of the
            // player.
            this.origin = new Vector2(this.size, this.size) / 2;
            this.sprite = new Rectangle(0, 0, this.size, this.size);
            // The filled and overlay frames sit at fixed x offsets 192 and 224 in the same texture
            // and start on the same row as sprite.
            this.spriteFilled = new Rectangle(192, 0, this.size, this.size);
            this.spriteOverlay = new Rectangle(224, 0, this.size, this.size);

            // Created switched off at the current position; UpdateFlashlight makes it follow the
            // player once it is on.
            this.flashlight = new Light2D()
                {
                    IsOn = false,
                    Texture = textureLight,
                    Fov = MathHelper.ToRadians(50),
                    Position = this.position,
                    Angle = this.rotation,
                    Intensity = 0.9f,
                    Range = 200,
                    Color = Color.LightGoldenrodYellow
                };
        }

        public void Update(Core.Manager manager)
        {
            Vector2 prevPosition = this.position;
            float prevRotation = this.rotation;

            this.different = false;

            if (manager.Input.MouseMoved)
            {
                // The vector runs from the mouse to the player, so rotation points away from the
                // cursor; UpdateFlashlight subtracts pi to aim the light back at it.
                Vector2 delta = this.position - manager.Input.MouseWorldPos;

                this.rotation = (float)Math.Atan2(delta.Y, delta.X);
            }

            // When the frame delta exceeds GAME_STEP_BAD, movement is split into two substeps, so
            // walls are checked after each half of a long frame's travel.
            byte loop = (byte)(Globals.Delta > Consts.GAME_STEP_BAD ? 2 : 1);

            for (byte i = 0; i < loop; i++)
            {
                Vector2 delta = Vector2.Zero;
                // Dividing by loop keeps the total per frame the same: if the scaled speed comes
                // out as 4 with loop 2, each substep moves 2.
                float speed = Globals.ReturnFixed(this.speed * this.speedFactor) / loop;

                // Keys add independently, so opposite keys cancel and two axes pressed together
                // move by speed along each.
                if (manager.Input.KeyDown(manager.Configuration.KEY_WALK_UP))
                    delta.Y -= speed;

                if (manager.Input.KeyDown(manager.Configuration.KEY_WALK_DOWN))
                    delta.Y += speed;

                if (manager.Input.KeyDown(manager.Configuration.KEY_WALK_LEFT))
                    delta.X -= speed;

                if (manager.Input.KeyDown(manager.Configuration.KEY_WALK_RIGHT))
                    delta.X += speed;

                this.position += delta;

                // Collision.Check may adjust position through the ref argument; when it returns
                // true, the remaining substep is skipped.
                if (this.walls.Count > 0 && Engine.Collision.Check(this.walls, ref this.position, this.radius))
                    break;
            }

            // hasMoved also decides whether Animate advances frames or resets to the first row.
            bool hasMoved = prevPosition != this.position;

            if (hasMoved || prevRotation != this.rotation)
                this.different = true;

            if (manager.Input.KeyPressed(manager.Configuration.KEY_FLASHLIGHT))
            {
                this.flashlight.IsOn = !this.flashlight.IsOn;

                // A toggle counts as a change even when the player neither moved nor turned.
                this.different = true;
            }

            if (this.flashlight.IsOn)
                this.UpdateFlashlight();

            this.Animate(hasMoved);
        }

        public void UpdateFlashlight()
        {
            this.flashlight.Position = this.position;
            // The light is aimed opposite to rotation, which points away from the mouse, so the
            // beam points toward the cursor.
            this.flashlight.Angle = this.rotation - (float)Math.PI;
        }

        public void Interpolate(float interp)
        {
            // Nothing happens once position equals posnetwork, so lastMoved is only refreshed
            // while the player is still catching up.
            if (this.posnetwork != this.position)
            {
                // A positive interp eases toward the target; zero or a negative value snaps
                // straight to it.
                if (interp > 0)
                    this.position = Engine.Methods.Interpolate(this.position, this.posnetwork, Globals.Delta, interp, Consts.PLAYER_INTERP_THRESHOLD);
                else
                    this.position = this.posnetwork;

                this.lastMoved = Consts.PLAYER_LAST_MOVED_LIMIT;

                if (this.flashlight.IsOn)
                    this.UpdateFlashlight();
            }
        }

        public void Deactivate()
        {
            this.active = false;
            // Turning the light off here keeps an inactive player from lighting the map.
            this.flashlight.IsOn = false;
        }

        public void ActivateOverlay(bool shorter = false)
        {
            this.drawOverlayBullet = true;
            // For the controllable player the timer starts at -2 instead of 0, unless shorter is
            // set.
            this.overlayTimeElapsed = this.controllable && !shorter ? -2 : 0;
        }

        public void CorrectOverlay()
        {
            // Centers the name horizontally over the player and lifts it by one frame size: a name
            // 60 wide gives an offset of (-30, -size). The offset is only recomputed here, so a
            // renamed player needs another call.
            this.overlayOffset = new Vector2(-(Program.fontChat.MeasureString(this.name).X / 2), -this.size);
        }

        public void DrawOverlay(SpriteBatch batch, bool drawName)
        {
            // Uses the player's rotation, origin, scale and depth, so the overlay covers the
            // current frame exactly.
            batch.Draw(this.texture, this.position, new Rectangle?(this.spriteOverlay), this.drawOverlayColor, this.rotation, this.origin, this.scale, SpriteEffects.None, this.depth);

            if (drawName)
                batch.DrawString(Program.fontChat, this.name, this.position + this.overlayOffset, this.drawNameColor);
        }

        public void ActivateVoip(float limit)
        {
            // Calling this again restarts the count with the new limit.
            this.voip = true;
            this.voipTimeElapsed = 0;
            this.voipTimeLimit = limit;
        }

        /// <summary>
        /// Adds elapsed time until it reaches the limit set by ActivateVoip, then clears voip.
        /// </summary>
        public void UpdateVoip(float elapsed)
        {
            if(this.voip)
            {
                this.voipTimeElapsed += elapsed;

                if (this.voipTimeElapsed >= this.voipTimeLimit)
                    this.voip = false;
            }
        }

        public void Animate(bool animate)
        {
            if (animate)
            {
                // Frames advance only while moving; each advance moves one row down the sheet,
                // since sprite.Y is the frame number times size.
                this.animTimeElapsed += Globals.Delta;

                if (this.animTimeElapsed >= this.animTimeLimit)
                {
                    this.animCurrentFrame++;

                    // Wraps back to 0 after frame ANIM_FRAMES - 1; if ANIM_FRAMES were 8, the
                    // sequence would run 0 through 7 and then 0.
                    if (this.animCurrentFrame == Consts.ANIM_FRAMES)
                        this.animCurrentFrame = 0;

                    this.sprite.Y = this.animCurrentFrame * this.size;
                    this.spriteFilled.Y = this.sprite.Y;
                    this.spriteOverlay.Y = this.sprite.Y;

                    this.animTimeElapsed = 0;
                    // The next interval shrinks as speedFactor grows: a factor of 2 halves
                    // PLAYER_ANIM_INTERVAL. The new limit only applies from the next frame onward.
                    this.animTimeLimit = Consts.PLAYER_ANIM_INTERVAL / this.speedFactor;
                }
            }
            else
            {
                // Standing still snaps all three regions back to the first row but leaves
                // animTimeElapsed unchanged.
                this.animCurrentFrame = 0;
                this.sprite.Y = 0;
                this.spriteFilled.Y = 0;
                this.spriteOverlay.Y = 0;
            }
        }

        public bool Footstep
        {
            get
            {
                // True only at the moment a frame has just advanced to 2 or 6, marked by the
                // elapsed time being reset to 0, and only at normal or higher speed, so a slowed
                // player makes no footsteps.
                return this.speedFactor >= 1 && this.animTimeElapsed == 0 && (this.animCurrentFrame == 2 || this.animCurrentFrame == 6);
            }
        }

        public static Rectangle SwapPlayerSprite(GameMode mode, Team team, int size, bool grAll)
        {
            Rectangle sprite = new Rectangle(0, 0, size, size);

            // In Deathmatch, or GunRace with grAll, TeamA uses the plain first column; all other
            // cases fall through to the switch.
            if ((mode == GameMode.Deathmatch || (mode == GameMode.GunRace && grAll)) && team == Team.TeamA)
                return sprite;

            switch (team)
            {
                case Team.TeamA:
                case Team.TeamC:
                    sprite.X = size;
                    break;
                case Team.TeamB:
                case Team.TeamD:
                    // Predator mode shifts TeamB and TeamD one column further, to x = 3 * size
                    // instead of 2 * size.
                    sprite.X = (mode == GameMode.Predator ? 3 : 2) * size;
                    break;
                default:
                    // Any other team, Spectator included, uses column 5.
                    sprite.X = 5 * size;
                    break;
            }

            return sprite;
        }

        public void Swap(GameMode mode, Team activePlayerTeam, bool activePlayer, bool grAll)
        {
            this.sprite = SwapPlayerSprite(mode, this.team, this.size, grAll);

            if (mode == GameMode.Deathmatch || (mode == GameMode.GunRace && grAll))
            {
                // In these modes only the viewer's own player, or any player when the viewer is a
                // spectator, gets default colors; everyone else is shown as an enemy.
                if (activePlayer || activePlayerTeam == Team.Spectator)
                {
                    this.drawNameColor = Consts.COLOR_NAME_DEFAULT;
                    this.drawOverlayColor = Consts.COLOR_OVERLAY_DEFAULT;
                }
                else
                {
                    this.drawNameColor = Consts.COLOR_NAME_ENEMY;
                    this.drawOverlayColor = Consts.COLOR_OVERLAY_ENEMY;
                }

                // The overlay tint is scaled by 0.6 on both exit paths, while the name color is
                // left at full strength.
                this.drawOverlayColor *= 0.6f;

                return;
            }

            if (activePlayer)
            {
                this.drawNameColor = Consts.COLOR_NAME_DEFAULT;
                this.drawOverlayColor = Consts.COLOR_OVERLAY_DEFAULT;
            }
            else if (activePlayerTeam != Team.Spectator)
            {
                // A viewer who is on a team sees only a same-team or enemy split; a spectator
                // falls to the else branch and sees each team in its own color.
                if (this.team == activePlayerTeam)
                {
                    this.drawNameColor = Consts.COLOR_NAME_SAME;
                    this.drawOverlayColor = Consts.COLOR_OVERLAY_SAME;
                }
                else
                {
                    this.drawNameColor = Consts.COLOR_NAME_ENEMY;
                    this.drawOverlayColor = Consts.COLOR_OVERLAY_ENEMY;
                }
            }
            else
            {
                switch (this.team)
                {
                    case Team.TeamA:
                        this.drawNameColor = Consts.COLOR_NAME_A;
                        this.drawOverlayColor = Consts.COLOR_OVERLAY_A;
                        break;
                    case Team.TeamB:
                        this.drawNameColor = Consts.COLOR_NAME_B;
                        this.drawOverlayColor = Consts.COLOR_OVERLAY_B;
                        break;
                    case Team.TeamC:
                        this.drawNameColor = Consts.COLOR_NAME_C;
                        this.drawOverlayColor = Consts.COLOR_OVERLAY_C;
                        break;
                    case Team.TeamD:
                        this.drawNameColor = Consts.COLOR_NAME_D;
                        this.drawOverlayColor = Consts.COLOR_OVERLAY_D;
                        break;
                    default:
                        this.drawNameColor = Color.White;
                        this.drawOverlayColor = Color.White;
                        break;
                }
            }

            this.drawOverlayColor *= 0.6f;
        }

        /// <summary>
        /// These three properties grow rectF by 4, 10 or 20 on each side while the player is
        /// active, and return BoundingRect.Empty otherwise.
        /// </summary>
        public BoundingRect rectInflated4
        {
            get
            {
                if (this.active)
                    return this.rectF.Inflate(4, 4);

                return BoundingRect.Empty;
            }
        }

        public BoundingRect rectInflated10
        {
            get
            {
                if (this.active)
                    return this.rectF.Inflate(10, 10);

                return BoundingRect.Empty;
            }
        }

        public BoundingRect rectInflated20
        {
            get
            {
                if (this.active)
                    return this.rectF.Inflate(20, 20);

                return BoundingRect.Empty;
            }
        }
    }
}
